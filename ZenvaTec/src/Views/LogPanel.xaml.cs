/*
 * Shows the MainViewModel's log lines through a filtered ListCollectionView that is built on
 * Loaded and dropped on Unloaded. A level choice sets a substring tag for the filter, and the line
 * count follows the filtered view. Export writes only the lines that pass the current filter.
 */
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using ZenvaTec.Dialogs;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views
{
    /// <summary>Panel de registro: muestra las líneas de <c>MainViewModel.LogEntries</c>,
    /// filtradas por nivel; con «seguir» marcado, cada línea nueva lleva la vista a la
    /// primera fila.</summary>
    public partial class LogPanel : System.Windows.Controls.UserControl
    {
        private ListCollectionView? _view;
        private string _levelTag = string.Empty;

        public LogPanel()
        {
            InitializeComponent();
            Loaded += (_, _) => Attach();
            Unloaded += (_, _) => Detach();
        }

        private MainViewModel? Vm => DataContext as MainViewModel;

        private void Attach()
        {
            // The guard keeps a repeated Loaded from adding a second view or handler; with no
            // MainViewModel yet, nothing is attached.
            if (Vm == null || _view != null)
            {
                return;
            }
            _view = new ListCollectionView(Vm.LogEntries) { Filter = Matches };
            Lines.ItemsSource = _view;
            Vm.LogEntries.CollectionChanged += Entries_Changed;
            UpdateCount();
        }

        private void Detach()
        {
            if (Vm != null)
            {
                Vm.LogEntries.CollectionChanged -= Entries_Changed;
            }
            Lines.ItemsSource = null;
            // Detaching releases the view's hold on the collection; a later Loaded builds a fresh
            // one.
            _view?.DetachFromSourceCollection();
            _view = null;
        }

        /// <summary>
        /// An empty tag shows every line; otherwise a line passes if it contains the tag (ordinal,
        /// case-sensitive), and non-string items are hidden.
        /// </summary>
        private bool Matches(object line)
            => _levelTag.Length == 0 || ((line as string)?.Contains(_levelTag, StringComparison.Ordinal) ?? false);

        private void Level_Checked(object sender, RoutedEventArgs e)
        {
            _levelTag = (sender as System.Windows.FrameworkElement)?.Tag as string ?? string.Empty;
            _view?.Refresh();
            UpdateCount();
        }

        private void Entries_Changed(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCount();
            // Only additions scroll, so a Clear just updates the count; the target is the first
            // row of the filtered list.
            if (e.Action == NotifyCollectionChangedAction.Add
                && FollowNewest.IsChecked == true && Lines.Items.Count > 0)
            {
                Lines.ScrollIntoView(Lines.Items[0]);
            }
        }

        private void UpdateCount()
        {
            if (CountText is null)
            {
                return;   // el evento puede llegar antes de inicializar el panel
            }
            // The count is the filtered count, so with a tag set it can be lower than the number
            // of stored lines.
            CountText.Text = _view == null ? string.Empty : $"{_view.Count} líneas";
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
            => Vm?.LogEntries.Clear();

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            if (_view == null)
                return;
            var dlg = new SaveFileDialog
            {
                Filter = "Texto|*.txt|Todos|*.*",
                DefaultExt = ".txt",
                FileName = $"zenvatec_registro_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                Title = "Exportar registro",
            };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }
            try
            {
                // Writes the filtered lines in view order; failures are shown in a message instead
                // of escaping the handler.
                System.IO.File.WriteAllLines(dlg.FileName, _view.Cast<string>());
                ThemedMessageBox.Show(Window.GetWindow(this), "Registro exportado a:\n" + dlg.FileName,
                    "ZenvaTec", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
            }
            catch (Exception ex)
            {
                ThemedMessageBox.Show(Window.GetWindow(this), "No se pudo exportar: " + ex.Message,
                    "ZenvaTec", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }
    }
}
