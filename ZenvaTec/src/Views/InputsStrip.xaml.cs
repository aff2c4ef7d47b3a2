/*
 * Shows the input strip as either tiles or a list over the same data, and turns clicks, file drops
 * and menu picks on each input into calls on the SwitcherViewModel held in DataContext. The chosen
 * view is restored on Loaded from a MainViewModel's settings and saved back through it on each
 * switch. Most per-input handlers take the tile from the sender's DataContext and do nothing when
 * it or the view model is missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Controllers;
using ZenvaTec.Helpers;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views
{
    /// <summary>Franja de entradas: dos vistas de la MISMA lista — unos cuadros con
    /// miniatura (clic previsualiza, doble clic pone «al aire») o una lista con una
    /// fila por entrada. La vista elegida se guarda en
    /// <see cref="Models.AppSettings.InputsView"/>; los datos los pone
    /// <see cref="SwitcherViewModel"/>.</summary>
    public partial class InputsStrip : System.Windows.Controls.UserControl
    {
        public InputsStrip()
        {
            InitializeComponent();
            // Runs on Loaded because Window.GetWindow only finds a window once the control is in a
            // tree; a null Settings or any value other than "Lista" shows the tiles.
            Loaded += (_, _) => ShowView(Settings?.InputsView == "Lista");
        }

        /// <summary>
        /// Tries the hosting window's MainViewModel first, then the application's main window, and
        /// yields null when neither DataContext is a MainViewModel.
        /// </summary>
        private Models.AppSettings? Settings
            => (System.Windows.Window.GetWindow(this)?.DataContext as ZenvaTec.ViewModels.MainViewModel)?.Settings
                ?? (Application.Current.MainWindow?.DataContext as ZenvaTec.ViewModels.MainViewModel)?.Settings;

        private void ViewTiles_Click(object sender, RoutedEventArgs e) => SetView(list: false);
        private void ViewList_Click(object sender, RoutedEventArgs e) => SetView(list: true);

        /// <summary>
        /// The view changes at once, but the choice is saved as "Lista" or "Cuadros" only if the
        /// main window's DataContext is a MainViewModel.
        /// </summary>
        private void SetView(bool list)
        {
            ShowView(list);
            if (Application.Current.MainWindow?.DataContext is ZenvaTec.ViewModels.MainViewModel vm)
            {
                vm.Settings.InputsView = list ? "Lista" : "Cuadros";
                vm.SaveSettings();
            }
        }

        /// <summary>
        /// The active view's button is drawn at full opacity and the other is dimmed, e.g.
        /// list=true gives BtnList 1.0 and BtnTiles 0.55.
        /// </summary>
        private void ShowView(bool list)
        {
            TilesView.Visibility = list ? Visibility.Collapsed : Visibility.Visible;
            ListView.Visibility  = list ? Visibility.Visible : Visibility.Collapsed;
            BtnTiles.Opacity = list ? 0.55 : 1.0;
            BtnList.Opacity  = list ? 1.0 : 0.55;
        }

        // ------------------------------------------------------ arrastrar a la franja

        private void Inputs_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops are offered as a copy; anything else shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void Inputs_Drop(object sender, DragEventArgs e)
        {
            // The message appears only when none of the dropped files became an input; a partial
            // success stays silent.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths
                && Vm != null && Vm.AddInputsFromFiles(paths) == 0)
            {
                Dialogs.ThemedMessageBox.Show(Window.GetWindow(this), "Esos archivos no son video, audio ni imagen: no se agregó ninguna entrada.", "ZenvaTec", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
            }
            e.Handled = true;
        }

        private SwitcherViewModel? Vm => DataContext as SwitcherViewModel;

        /// <summary>
        /// Tile buttons sit in an item template, so the tile is the sender's DataContext; any other
        /// sender yields null.
        /// </summary>
        private static InputTileViewModel? TileOf(object sender)
            => (sender as FrameworkElement)?.DataContext as InputTileViewModel;

        // ------------------------------------------------------- acciones de la entrada

        private void TilePreview_Click(object sender, RoutedEventArgs e)
        {
            if (TileOf(sender) is { } tile)
            {
                Vm?.Preview(tile);
            }
        }

        private void TileProgram_Click(object sender, RoutedEventArgs e)
        {
            if (TileOf(sender) is { } tile)
            {
                Vm?.Program(tile);
            }
        }

        private void TileThumbnail_Click(object sender, MouseButtonEventArgs e)
        {
            if (TileOf(sender) is not { } tile)
            {
                return;
            }

            // WPF raises the press with ClickCount 1 before the one with ClickCount 2, so a double
            // click first previews the tile and then puts it on program.
            if (e.ClickCount >= 2)
            {
                Vm?.Program(tile);
            }
            else
            {
                Vm?.Preview(tile);
            }
        }

        private void TileOption_Click(object sender, RoutedEventArgs e)
            => Vm?.SaveInputs();

        private void TilePower_Click(object sender, RoutedEventArgs e)
        {
            if (TileOf(sender) is not { } tile || Vm == null)
                return;
            // The button toggles the current state; confirmation is asked only when switching off
            // a tile that is on program, and any answer but Yes cancels.
            bool on = !tile.IsEnabled;
            if (!on && tile.IsProgram
                && Dialogs.ThemedMessageBox.Show(Window.GetWindow(this),
                    "«" + tile.Input.Name + "» está al aire. Si la apagas, el programa queda en negro.\n\n¿Apagarla igual?",
                    "ZenvaTec", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;
            Vm.SetPower(tile, on);
        }

        private void TileRemove_Click(object sender, RoutedEventArgs e)
        {
            if (TileOf(sender) is not { } tile || Vm == null)
                return;
            if (Dialogs.ThemedMessageBox.Show(Window.GetWindow(this),
                    "¿Quitar la entrada «" + tile.Input.Name + "» del mezclador?",
                    "ZenvaTec", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes)
            {
                Vm.RemoveInput(tile);
            }
        }

        private void TileEdit_Click(object sender, RoutedEventArgs e)
        {
            if (TileOf(sender) is not { } tile || Vm == null)
                return;
            // The dialog is seeded with the input's current definition; the tile is replaced only
            // on acceptance with a result.
            var dialog = new Dialogs.AddInputDialog(tile.Input.Definition) { Owner = Window.GetWindow(this)! };
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                Vm.ReplaceInput(tile, dialog.Result);
            }
        }

        private void TileLayout_Click(object sender, RoutedEventArgs e)
        {
            if (TileOf(sender) is not { } tile || Vm == null)
                return;
            // Other inputs are compared by reference, so the edited input is never offered as its
            // own layer.
            var others = Vm.VideoInputs.Where(i => !ReferenceEquals(i, tile.Input)).ToList();
            bool saved = new Dialogs.InputLayoutDialog(tile.Input, Vm, others) { Owner = Window.GetWindow(this)! }
                .ShowDialog() == true;
            // Pruning runs whether the dialog was accepted or cancelled; saving happens only on
            // acceptance.
            Vm.PruneLayerInputs();
            if (saved)
            {
                Vm.SaveInputs();
            }
        }

        private void TileFit_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must name a LayoutFit member, since Enum.Parse throws on a name that doesn't
            // match.
            if (sender is not MenuItem item || item.Tag is not string fit || Vm == null)
                return;
            // Reads the tile from the parent menu item first, then from the item itself.
            var tile = (item.Parent as MenuItem)?.DataContext as InputTileViewModel
                       ?? item.DataContext as InputTileViewModel;
            if (tile == null)
                return;
            Vm.SetFit(tile, Enum.Parse<ZenvaTec.Engine.Inputs.LayoutFit>(fit));
        }

        private void TileShot_Click(object sender, RoutedEventArgs e)
        {
            // The shot is the clicked element's DataContext; the tile is the DataContext of the
            // nearest enclosing ItemsControl.
            if (sender is FrameworkElement { DataContext: ShotChoice choice }
                && VisualTree.FindAncestor<ItemsControl>((FrameworkElement)sender)?.DataContext is InputTileViewModel tile)
            {
                Vm?.GoToShot(tile, choice.Name);
            }
        }

        private void TileShotMenu_Click(object sender, RoutedEventArgs e)
        {
            // In a menu, the tile comes from the ItemsControl that generated this MenuItem
            // container.
            if (sender is MenuItem { DataContext: ShotChoice choice }
                && ItemsControl.ItemsControlFromItemContainer((MenuItem)sender) is ItemsControl host
                && host.DataContext is InputTileViewModel tile)
            {
                Vm?.GoToShot(tile, choice.Name);
            }
        }

        private void TileMoveBack_Click(object sender, RoutedEventArgs e)
        {
            if (TileOf(sender) is { } tile)
            {
                // The step is -1 here and 1 in the forward handler; no bounds are checked in this
                // class.
                Vm?.MoveInput(tile, -1);
            }
        }

        private void TileMoveForward_Click(object sender, RoutedEventArgs e)
        {
            if (TileOf(sender) is { } tile)
            {
                Vm?.MoveInput(tile, 1);
            }
        }

        private void AddInput_Click(object sender, RoutedEventArgs e)
        {
            // The gate is asked with the current user input count; when it returns false, the
            // dialog never opens.
            if (Vm == null || !ProGate.For(this).MoreInputs(Vm.UserInputCount))
                return;
            var dialog = new Dialogs.AddInputDialog { Owner = Window.GetWindow(this)! };
            if (dialog.ShowDialog() == true && dialog.Result != null)
            {
                Vm?.AddInput(dialog.Result);
            }
        }
    }
}
