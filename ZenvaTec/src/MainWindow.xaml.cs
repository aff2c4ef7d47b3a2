/*
 * Hosts the main broadcast window: a chrome-less title bar with menus and a clock, an AvalonDock
 * DockingManager holding the panel views, and the keyboard handling for the whole window. The
 * constructor only wires events; InitializeAfterStartup must run next to attach the view model,
 * and most handlers dereference _vm from then on. Panel views are built lazily by id and cached in
 * _views, so one instance moves between layouts, and DetachViews frees them before a layout is
 * replaced. Each workspace is an XML layout file that falls back to a definition file, then to a
 * layout built in code. Most menu and key commands delegate to per-window controllers or the view
 * model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;
using Microsoft.Win32;
using ZenvaTec.Controllers;
using ZenvaTec.Dialogs;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.Services;
using ZenvaTec.ViewModels;
using ZenvaTec.Views;

namespace ZenvaTec
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Marks panel ids that belong to AUX players. AuxOfPanel parses the remainder after the
        /// prefix as a Guid, so an AUX panel id is this prefix followed by the Guid text of its
        /// player, and any other id is a fixed panel.
        /// </summary>
        private const string AuxPrefix = "aux:";

        /// <summary>
        /// Keys of the three factory workspaces. The same strings are the FactoryLayout cases, the
        /// names shown in menus and buttons, and the file names of their state files, for example
        /// Radio.xml in the workspace folder.
        /// </summary>
        private const string WorkspaceRadio = "Radio";
        private const string WorkspaceTv = "TV";
        private const string WorkspaceStreaming = "Streaming";

        /// <summary>
        /// Assigned only in InitializeAfterStartup; until then it is null despite the null!
        /// initializer, which is why Window_Closing and the key handlers test `_vm is null` before
        /// doing anything.
        /// </summary>
        private MainViewModel _vm = null!;
        /// <summary>
        /// Created and started in InitializeAfterStartup over GraphicsCanvas and disposed in
        /// Window_Closing; null before startup, hence the null-conditional dispose.
        /// </summary>
        private OverlayBurnIn? _overlayBurnIn;
        /// <summary>
        /// Cache of panel views keyed by ContentId. View builds each one once and every later
        /// layout reuses the same instance; only RemoveAuxPanel removes an entry. UpdateTitleClock,
        /// SelectedTrack and CueSelected_Click look up "header" and "playlist" here, so they find
        /// nothing until those panels have been created by some layout.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _views = new();
        /// <summary>
        /// Key of the workspace on screen. SaveWorkspaceState writes to this key's state file,
        /// MarkActiveWorkspace highlights its button, and the workspace menu checks the item with
        /// this name.
        /// </summary>
        private string _workspace = WorkspaceRadio;

        /// <summary>
        /// Fixed panels: id is the AvalonDock ContentId and the CreateView key, title is the tab
        /// text and the Ventanas menu label. The order here is the order of the Ventanas menu.
        /// TryLoadLayout drops any saved panel whose id is neither listed here nor a living AUX.
        /// </summary>
        private static readonly (string id, string title)[] Panels =
        [
            ("header", "En el aire"),
            ("monitor", "Program"),
            ("mixer", "Preview / Program"),
            ("inputs", "Entradas"),
            ("audioMixer", "Mesa de audio"),
            ("pads", "Botonera"),
            ("playlist", "Playlist"),
            ("files", "Archivos"),
            ("schedule", "Programación"),
            ("commercials", "Pautas"),
            ("log", "Log"),
            ("graphics", "Gráficos"),
            ("streaming", "Streaming"),
            ("community", "Comunidad")
        ];

        /// <summary>
        /// Workspaces built in code and never given a definition file. IsFactory compares with
        /// exact, case-sensitive equality against this array, so a user workspace called "radio" is
        /// treated as a user workspace, not a factory one.
        /// </summary>
        private static readonly string[] FactoryWorkspaces = [WorkspaceRadio, WorkspaceTv, WorkspaceStreaming];

        public MainWindow()
        {
            // Must come first: every named element used below (buttons, StatusBar,
            // TxtMaxRestoreGlyph) is created by InitializeComponent.
            InitializeComponent();
            // The empty-workspace timer and the clock placement both need a laid-out window, so
            // they wait for Loaded instead of running in the constructor.
            Loaded += (_, _) => StartEmptyWorkspaceCheck();
            Loaded += (_, _) => UpdateTitleClock();
            // Showing or hiding any of these title-bar buttons changes the width of the right-hand
            // group, so the clock placement is recomputed; Loaded priority defers it until WPF has
            // finished measuring and arranging.
            foreach (FrameworkElement button in new FrameworkElement[] { BtnDonate, BtnUpdate, BtnLicense })
                button.IsVisibleChanged += (_, _) =>
                    Dispatcher.BeginInvoke(UpdateTitleClock, DispatcherPriority.Loaded);
            WindowChromeFix.Attach(this);
            // Gives the window a size before any settings exist; RestoreLayout may replace it once
            // the view model is known.
            AutoSizeToScreen();
            // StateChanged fires for every maximize, restore or minimize, not only those from the
            // title-bar buttons, so glyph and border stay in step whatever triggered the change.
            StateChanged += (_, _) =>
            {
                UpdateMaxRestoreGlyph();
                AdjustForWindowState();
                // On minimize the status bar's outputs get KeepHdmiVisible; when Outputs is null
                // the call is skipped.
                if (WindowState == WindowState.Minimized) StatusBar.Outputs?.KeepHdmiVisible();
            };
            UpdateMaxRestoreGlyph();
            // Five handlers on the same PreviewKeyDown, called in subscription order. Global and
            // Mixer ignore e.Handled; List, Pad and Play return once it is set, so an earlier
            // claim wins. Mixer runs before Pad and Play, which is why Space is CUT rather than
            // play/pause while the mixer is visible, and a key a pad actually triggers never
            // reaches Play.
            PreviewKeyDown += GlobalShortcuts_PreviewKeyDown;
            PreviewKeyDown += MixerShortcuts_PreviewKeyDown;
            PreviewKeyDown += PadShortcuts_PreviewKeyDown;
            PreviewKeyDown += PlayShortcuts_PreviewKeyDown;
            PreviewKeyDown += ListShortcuts_PreviewKeyDown;
        }

        private void AutoSizeToScreen()
        {
            // The width comes from the whole primary screen but the height from the work area, so
            // the taskbar is never covered.
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double workHeight = SystemParameters.WorkArea.Height;
            // Worked example: on a 1920-wide screen with a 1040-high work area, width =
            // min(max(1100, 1536), 1900) = 1536 and height = min(max(600, 832), 1020) = 832. On a
            // 1280-wide screen, 80% is 1024, so the TitleNarrow floor of 1100 wins.
            Width = Math.Min(Math.Max(TitleNarrow, screenWidth * 0.8), screenWidth - 20);
            Height = Math.Min(Math.Max(600, workHeight * 0.8), workHeight - 20);
        }

        /// <summary>
        /// Called once after construction with the ready view model; each call would add another
        /// ThemeChanged subscription and another burn-in. DataContext is set before any view is
        /// created so View can hand it down, and the layout is loaded only after _vm exists because
        /// building panels calls View, which reads _vm.
        /// </summary>
        public void InitializeAfterStartup(MainViewModel vm)
        {
            _vm = vm;
            DataContext = _vm;
            UpdateThemeIndicators();
            ThemeService.ThemeChanged += OnThemeChanged;
            // ThemeService.ThemeChanged is a static event; unsubscribing on Closed keeps it from
            // calling into a closed window or holding it in memory.
            Closed += (_, _) => ThemeService.ThemeChanged -= OnThemeChanged;
            // Density is applied from the saved touch setting before the layout is built, so
            // panels are created with the right sizes.
            DensityService.Apply(_vm.Settings.TouchMode);
            // Binds FontSize to the UiFontSize resource by reference, so whenever that resource is
            // replaced the whole window's text follows without further code.
            SetResourceReference(FontSizeProperty, "UiFontSize");
            // Only adjusts the window size from settings; the dock layout itself comes from
            // LoadStartupWorkspace.
            RestoreLayout();
            // Themes the DockingManager once here; OnThemeChanged repeats this for every later
            // theme change.
            DockTheme.Apply(Dock, ThemeService.Current == AppTheme.Dark);
            // Builds or loads the workspace, which creates the panel views through View and needs
            // _vm to be set.
            LoadStartupWorkspace();
            // Run after the startup layout: AUX players already present only get rename tracking,
            // their panels coming from the saved layout, while AUX players added later open a new
            // panel.
            InitAuxPanels();
            // Loaded here rather than in the constructor because failures are logged through
            // _vm.Logger.
            LoadWindowIcon();
            _vm.Graphics.SetCanvas(GraphicsCanvas);
            // The graphics service receives the canvas first, then the burn-in is built over the
            // same canvas, engine and graphics and started.
            _overlayBurnIn = new OverlayBurnIn(GraphicsCanvas, _vm.Engine, _vm.Graphics);
            _overlayBurnIn.Start();
            // Status bar last, after the outputs and graphics it may read are in place.
            StatusBar.Initialize(_vm);
        }

        private void LoadWindowIcon()
        {
            // A missing icon file is skipped silently and any loading error is only logged at
            // debug level, leaving the default window icon.
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "zenvatec.ico");
                if (File.Exists(path))
                    Icon = new BitmapImage(new Uri(path, UriKind.Absolute));
            }
            catch (Exception ex)
            {
                _vm.Logger.Debug($"Icono de ventana no disponible: {ex.Message}");
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing can run without InitializeAfterStartup having run; then there is nothing to
            // save and the close proceeds. This handler never cancels the close.
            if (_vm is null) return;
            // Outputs and the burn-in stop before the layout is serialized and before the view
            // model shuts down.
            StatusBar.Outputs?.Shutdown();
            _overlayBurnIn?.Dispose();
            // Writes the current workspace's state file, so the next start reopens it exactly as
            // left.
            SaveWorkspaceState();
            // ActualWidth and ActualHeight are stored even when maximized; RestoreLayout later
            // caps them at the screen size minus 20. settings.json keeps them for the next start.
            _vm.Settings.WindowWidth = ActualWidth;
            _vm.Settings.WindowHeight = ActualHeight;
            _vm.Storage.SaveSettings(_vm.Settings);
            // Last step, after the window sizes have been written into Settings;
            // App.IsSystemShuttingDown is passed through as the shutdown flag.
            _vm.Shutdown(App.IsSystemShuttingDown);
        }

        /// <summary>Identificadores de AvalonDock y vistas son claves frágiles:
        /// el prefijo separa los paneles dinámicos de los fijos y sus títulos
        /// se editan a mano, así que los títulos no se comparan nunca.</summary>
        private static bool IsAuxPanel(string id) => id.StartsWith(AuxPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Returns the AUX for an id only when it has the prefix, the remainder parses as a Guid
        /// and _vm still knows that Guid. A fixed id, a malformed Guid or a deleted AUX all give
        /// null; for example a saved layout holding a deleted AUX's id gets null here, and
        /// TryLoadLayout then cancels that panel.
        /// </summary>
        private AuxViewModel? AuxOfPanel(string id) =>
            IsAuxPanel(id) && Guid.TryParse(id[AuxPrefix.Length..], out Guid auxId) ? _vm.AuxOf(auxId) : null;

        private void InitAuxPanels()
        {
            // Keeps dock panels in step with _vm.AuxPlayers: an added AUX gets rename tracking and
            // a panel shown, a removed one loses its panel and cached view. Reset, Replace and
            // Move actions are not handled here.
            _vm.AuxPlayers.CollectionChanged += (_, e) =>
            {
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                    foreach (AuxViewModel aux in e.NewItems!)
                    { WatchAuxName(aux); ShowAuxPanel(aux); }
                if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                    foreach (AuxViewModel aux in e.OldItems!) RemoveAuxPanel(aux);
            };
            // Existing players get rename tracking only; their panels come from the loaded layout
            // or are added later by the user.
            foreach (AuxViewModel aux in _vm.AuxPlayers) WatchAuxName(aux);
        }

        /// <summary>Renombrar un AUX retitula su panel sin tocar el layout.</summary>
        private void WatchAuxName(AuxViewModel aux) =>
            aux.PropertyChanged += (_, e) =>
            {
                // Every property change of the AUX arrives here, so only Name changes go further.
                if (e.PropertyName != nameof(AuxViewModel.Name)) return;
                // A rename before the panel exists updates nothing; TitleOf reads the new name
                // when the panel is later built.
                if (FindPanel(aux.PanelId) is not { } panel) return;
                panel.Title = aux.Name;
                panel.ToolTip = aux.Name;
            };

        /// <summary>
        /// Throws when the AUX has been removed; View catches that and caches a text panel with the
        /// message instead. The DataContext is set locally, so View sees a local value and leaves
        /// it alone.
        /// </summary>
        private AuxPanel CreateAuxView(string id) =>
            new(AuxOfPanel(id) ?? throw new ArgumentException($"El AUX de «{id}» ya no existe"))
            {
                DataContext = _vm
            };

        private void ShowAuxPanel(AuxViewModel aux)
        {
            // An existing panel, even hidden, is reused and brought to front; only when the layout
            // has none is a new one docked.
            if (FindPanel(aux.PanelId) is { } panel)
            {
                panel.Show();
                panel.IsSelected = true;
                panel.IsActive = true;
            }
            else
            {
                AddPanel(aux.PanelId);
                ApplyPanelLock(); // el panel nuevo entra con el mismo bloqueo que el resto
            }
        }

        private void RemoveAuxPanel(AuxViewModel aux)
        {
            if (FindPanel(aux.PanelId) is { } panel)
            {
                // Clearing Content first releases the cached view from the anchorable before it is
                // removed from its parent.
                panel.Content = null; // se recrea al volver a crear
                panel.Parent?.RemoveChild(panel);
            }
            // Dropping the cache entry means a later panel with the same id gets a freshly built
            // view.
            _views.Remove(aux.PanelId);
        }

        /// <summary>
        /// Built anew each time the Ventanas menu opens: one checkable item per AUX, checked only
        /// when its panel is visible and the selected tab, sharing PanelToggle_Click through the
        /// Tag. A separator appears only when at least one AUX exists, then "Nuevo AUX".
        /// </summary>
        private MenuItem AuxWindowsMenu(bool locked)
        {
            MenuItem root = new() { Header = "AUX" };
            AutomationProperties.SetAutomationId(root, "MenuAux");
            foreach (AuxViewModel aux in _vm.AuxPlayers)
            {
                MenuItem m = new()
                {
                    Header = aux.Name,
                    IsCheckable = true,
                    IsChecked = IsPanelInFront(aux.PanelId),
                    // Igual que el resto de paneles: con el layout bloqueado no
                    // se muestra ni se oculta por menú.
                    IsEnabled = !locked,
                    Tag = aux.PanelId
                };
                m.Click += PanelToggle_Click;
                root.Items.Add(m);
            }
            if (_vm.AuxPlayers.Count > 0) root.Items.Add(new Separator());
            MenuItem add = new() { Header = "Nuevo AUX" };
            AutomationProperties.SetAutomationId(add, "MenuAuxNew");
            // Creating a new AUX is handed to the AuxController for this window.
            add.Click += (_, _) => AuxController.For(this).Create();
            root.Items.Add(add);
            return root;
        }

        // ---------- barra personalizada (título, reloj, minimizar, maximizar, cerrar) ----------

        private void TitleBar_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            // Double click toggles maximize; a single press starts a native window drag.
            if (e.ClickCount == 2) ToggleWindowState();
            else
            {
                // DragMove throws InvalidOperationException when the left button is no longer down
                // by the time it runs; that case is swallowed so a quick click does nothing.
                try { DragMove(); } catch (InvalidOperationException) { }
            }
        }

        private void MinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void MaximizeRestoreWindow_Click(object sender, RoutedEventArgs e) => ToggleWindowState();
        private void CloseWindow_Click(object sender, RoutedEventArgs e) => Close();

        private void ToggleWindowState()
        {
            // Only Maximized maps to Normal; from Normal or Minimized this goes to Maximized.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            // Called explicitly as well as from StateChanged so the glyph is right at once.
            UpdateMaxRestoreGlyph();
        }

        /// <summary>
        /// Picks one of two glyphs depending on whether the window is maximized; the constructor
        /// calls it once so the glyph is correct before the first state change.
        /// </summary>
        private void UpdateMaxRestoreGlyph() =>
            TxtMaxRestoreGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

        /// <summary>
        /// A maximized window loses its 1-pixel frame; any other state gets it back.
        /// </summary>
        private void AdjustForWindowState() =>
            RootBorder.BorderThickness = new Thickness(WindowState == WindowState.Maximized ? 0 : 1);

        /// <summary>Reubica el reloj (barra del título o barra de estado) cuando
        /// cambia el ancho.</summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) =>
            Dispatcher.BeginInvoke(UpdateTitleClock, System.Windows.Threading.DispatcherPriority.Loaded);

        private void UpdateTitleClock()
        {
            // TV and Streaming layouts have no header panel; a header never created, or created
            // but hidden, counts as not visible.
            bool header = _views.TryGetValue("header", out var h) && h.IsVisible;
            // Con el encabezado «En el aire» visible, el reloj sobra en ambos sitios.
            bool inTitle = FitTitleBar(!header && ActualWidth >= TitleMedium);
            // Exactly one of the two clocks is visible when there is no header, and neither when
            // there is.
            TitleClock.Visibility = !header && inTitle ? Visibility.Visible : Visibility.Collapsed;
            StatusBar.StatusClock.Visibility = !header && !inTitle ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Reparte los menús de la barra según el ancho: todos a la vista,
        /// los menos usados (Gráficos, Programación, Ventanas y Ayuda) bajo «Más»,
        /// o todos bajo el menú hamburguesa. Devuelve true si cambió el reparto.</summary>
        private bool ApplyMenuLayout(double width)
        {
            // Menus moved under "Más" in the middle width band. Ventanas is matched by reference,
            // the others by their exact header text including the access-key underscore, so a
            // changed header in the XAML keeps that menu in the main bar.
            bool Rare(MenuItem m)
            {
                return m == MenuWindows ||
                       (m.Header as string) is "_Gráficos" or "P_rogramación" or "A_yuda";
            }

            // Thresholds: 1600 or wider shows every menu, 1100 up to 1599 moves the rare ones
            // under "Más", below 1100 everything goes under the hamburger. Example: 1366 gives
            // More, 1024 gives Hamburger.
            MenuLayout layout = width >= TitleWide ? MenuLayout.Full
                              : width >= TitleNarrow ? MenuLayout.More
                              : MenuLayout.Hamburger;
            // An unchanged layout moves nothing and returns false, which lets FitTitleBar keep its
            // cached menu width.
            if (layout == _menuLayout) return false;
            _menuLayout = layout;

            // The XAML top-level menus are captured only once; later calls cannot read them back
            // from MainMenu because by then it may hold the glyph menus instead.
            if (_topMenus is null)
            {
                _topMenus = MainMenu.Items.OfType<MenuItem>().ToList();
                _menuMore = GlyphMenu("\uE712", "MenuMore", "Más: Gráficos, Programación, Ventanas y Ayuda");
                _menuAll = GlyphMenu("\uE700", "MenuAll", "Menú");
                AutomationProperties.SetName(_menuMore, "Más");
                AutomationProperties.SetName(_menuAll, "Menú");
                AutomationProperties.SetAutomationId(_menuMore, "MenuMore");
                AutomationProperties.SetAutomationId(_menuAll, "MenuAll");
            }
            // Each menu is detached from its current parent first (MainMenu, Más or Menú), because
            // WPF refuses to add an element that still has a logical parent to another
            // ItemsControl.
            foreach (MenuItem menu in _topMenus)
                (menu.Parent as ItemsControl)?.Items.Remove(menu);

            // Clearing MainMenu also removes the glyph menu added last time, and clearing the
            // glyph menus empties them before refilling.
            MainMenu.Items.Clear();
            _menuMore.Items.Clear();
            _menuAll.Items.Clear();
            foreach (MenuItem menu in _topMenus)
            {
                if (layout == MenuLayout.Hamburger) _menuAll.Items.Add(menu);
                else if (layout == MenuLayout.More && Rare(menu)) _menuMore.Items.Add(menu);
                else MainMenu.Items.Add(menu);
            }
            // The glyph containers are appended after the visible menus, so "Más" always sits at
            // the end of the bar.
            if (layout == MenuLayout.More) MainMenu.Items.Add(_menuMore);
            if (layout == MenuLayout.Hamburger) MainMenu.Items.Add(_menuAll);
            return true;
        }
        /// <summary>
        /// Widths in device-independent pixels: TitleWide is where every menu fits, TitleMedium the
        /// minimum width for the clock in the title bar, TitleNarrow the start of the "Más" band
        /// and the floor of the initial window width.
        /// </summary>
        public const double TitleWide = 1600;
        public const double TitleMedium = 1366;
        public const double TitleNarrow = 1100;
        /// <summary>Decide si el reloj cabe en la barra del título; vuelve a medir
        /// el menú cuando cambia su reparto.</summary>
        private bool FitTitleBar(bool wantClock)
        {
            // Before Loaded nothing has been measured, so the caller's wish is returned unchanged.
            if (!IsLoaded) return wantClock;
            // Re-measures the menu only when its layout changed or no width is cached yet; the 16
            // adds room beyond the desired width and left margin.
            if (ApplyMenuLayout(ActualWidth) || _menuWidth <= 0)
            {
                MainMenu.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Measuring with infinite space gives the menu's natural width, whatever room it
                // currently has.
                _menuWidth = MainMenu.DesiredSize.Width + MainMenu.Margin.Left + 16;
            }
            // Slack is what the title grid has left after the left stack, the caption buttons and
            // the measured menu width are taken off.
            double slack = TitleGrid.ActualWidth - TitleLeft.ActualWidth
                         - TitleButtons.ActualWidth - _menuWidth;
            // Slack is computed before this return but only matters when the clock is wanted.
            if (!wantClock) return false;

            // The clock must be visible while TitleRight is measured so its width is included;
            // UpdateTitleClock sets the final visibility. Example: slack 500 and a right group
            // needing 480 gives true.
            TitleClock.Visibility = Visibility.Visible;
            TitleRight.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return TitleRight.DesiredSize.Width <= slack;
        }

        /// <summary>
        /// Builds a menu header made of one glyph in the symbol font, with a tooltip and a name;
        /// used for the "Más" and "Menú" containers.
        /// </summary>
        private static MenuItem GlyphMenu(string glyph, string name, string tip) => new()
        {
            Header = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14 },
            ToolTip = tip,
            Name = name
        };

        // ---------- tema y densidad ----------

        private void TouchMode_Click(object sender, RoutedEventArgs e)
        {
            // Flips the stored setting rather than reading the menu check, applies the density
            // first so the change is visible at once, then saves it.
            bool touch = !_vm.Settings.TouchMode;
            DensityService.Apply(touch);
            _vm.Settings.TouchMode = touch;
            _vm.SaveSettings();
            _vm.Logger.Info(touch ? "Interfaz: modo táctil" : "Interfaz: modo compacto");
        }

        /// <summary>
        /// The toggle always ends in a fixed mode: it picks the opposite of the theme currently in
        /// effect. Example: in System mode while Windows is dark, a click fixes Light.
        /// </summary>
        private void ThemeToggle_Click(object sender, RoutedEventArgs e) =>
            SetThemeMode(ThemeService.Current == AppTheme.Dark ? ThemePreference.Light : ThemePreference.Dark);

        private void ThemeSystem_Click(object sender, RoutedEventArgs e) => SetThemeMode(ThemePreference.System);
        private void ThemeLight_Click(object sender, RoutedEventArgs e) => SetThemeMode(ThemePreference.Light);
        private void ThemeDark_Click(object sender, RoutedEventArgs e) => SetThemeMode(ThemePreference.Dark);

        /// <summary>
        /// Applies the mode, refreshes glyph and tooltip, then stores its storage form in Settings
        /// and saves through _vm.Storage.
        /// </summary>
        private void SetThemeMode(ThemePreference mode)
        {
            ThemeService.SetMode(mode);
            UpdateThemeIndicators();
            _vm.Settings.Theme = ThemeService.ToStorageValue(mode);
            _vm.Storage.SaveSettings(_vm.Settings);
            // In System mode the log names the theme currently in effect as well.
            _vm.Logger.Info(mode == ThemePreference.System
                ? $"Tema: según Windows (ahora {(ThemeService.Current == AppTheme.Dark ? "noche" : "día")})"
                : $"Tema: {(mode == ThemePreference.Dark ? "noche" : "día")} fijo");
        }

        /// <summary>
        /// Handles every ThemeChanged, including ones this window did not start: indicators, dock
        /// theme and bindings all follow; _vm is tested because the handler is written to tolerate
        /// an unset view model.
        /// </summary>
        private void OnThemeChanged(object? sender, AppTheme theme)
        {
            UpdateThemeIndicators();
            DockTheme.Apply(Dock, theme == AppTheme.Dark);
            _vm?.RefreshAllBindings();
        }

        private void UpdateThemeIndicators()
        {
            // The glyph shows the effective theme, and the tooltip names the opposite one, which
            // is what a click switches to.
            bool dark = ThemeService.Current == AppTheme.Dark;
            TxtThemeGlyph.Text = dark ? "\uE706" : "\uE708";
            string other = dark ? "día" : "noche";
            // In System mode the tooltip warns that a click leaves the automatic mode and fixes
            // the theme.
            BtnThemeToggle.ToolTip = ThemeService.Mode == ThemePreference.System
                ? $"Tema según Windows. Clic para dejarlo fijo en {other}"
                : $"Clic para pasar a {other}";
        }

        // ---------- paneles ----------

        private string TitleOf(string id) =>
            AuxOfPanel(id)?.Name ?? Panels.FirstOrDefault(p => p.id == id).title ?? id;

        private FrameworkElement View(string id)
        {
            // Views are built once per id; later calls return the cached instance, so several
            // layouts share it.
            if (_views.TryGetValue(id, out FrameworkElement? view)) return view;
            try
            {
                // A failure while building is logged and replaced by a wrapped text panel with the
                // message; that panel is cached too, so the same id is not retried while its entry
                // stays in _views.
                view = CreateView(id);
            }
            catch (Exception ex)
            {
                _vm.Logger.Error($"No se pudo abrir el panel «{TitleOf(id)}»", ex);
                view = new TextBlock
                {
                    Text = "No se pudo abrir este panel. " + ex.Message,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(12)
                };
            }
            // Only views without a DataContext of their own receive _vm; "inputs" keeps the
            // switcher and AUX panels keep what CreateAuxView set.
            if (view.ReadLocalValue(DataContextProperty) == DependencyProperty.UnsetValue)
                view.DataContext = _vm;
            // The monitor panel is fed the engine's program video output.
            if (view is PlayerMonitor monitor)
                monitor.Screen.FrameSource = _vm.Engine.Video.ProgramOutput;
            // Whether the header is visible decides where the clock goes, so each show or hide of
            // the header re-runs UpdateTitleClock.
            if (view is OnAirHeader)
                view.IsVisibleChanged += (_, _) => UpdateTitleClock();
            _views[id] = view;
            return view;
        }

        /// <summary>
        /// Maps each fixed id to its view type; AUX ids go to CreateAuxView and an unknown id
        /// throws, which View turns into the error panel.
        /// </summary>
        private FrameworkElement CreateView(string id) => id switch
        {
            "header" => new OnAirHeader(),
            "monitor" => new PlayerMonitor(),
            "files" => new FileBrowserPanel(),
            "playlist" => new PlaylistPanel(),
            "schedule" => new SchedulePanel(),
            "commercials" => new CommercialsPanel(),
            "log" => new LogPanel(),
            "graphics" => new GraphicsHost(),
            "mixer" => new MixerMonitors(),
            "inputs" => new InputsStrip { DataContext = _vm.Switcher },
            "audioMixer" => new AudioMixerPanel(),
            "pads" => new PadsPanel(),
            "streaming" => new StreamingPanel(),
            "community" => new CommunityPanel(),
            _ when IsAuxPanel(id) => CreateAuxView(id),
            _ => throw new ArgumentException($"Panel desconocido: {id}")
        };

        /// <summary>
        /// Wraps a view in a dock anchorable. The user can hide it but not close or auto-hide it;
        /// ApplyPanelLock later overrides CanHide according to the lock. ContentId is the id, which
        /// is how saved layouts find their views again.
        /// </summary>
        private LayoutAnchorable Anchorable(string id) => new()
        {
            ContentId = id,
            Title = TitleOf(id),
            ToolTip = TitleOf(id),
            Content = View(id),
            CanClose = false,
            CanHide = true,
            CanAutoHide = false
        };

        private LayoutAnchorablePane Pane(GridLength width, GridLength height, params string[] ids)
        {
            // A pane's DockWidth and DockHeight set its share of the parent row or column.
            LayoutAnchorablePane pane = new() { DockWidth = width, DockHeight = height };
            foreach (string id in ids) pane.Children.Add(Anchorable(id));
            // The first id given becomes the visible tab of the pane.
            pane.SelectedContentIndex = 0;
            return pane;
        }

        /// <summary>
        /// Row places children side by side, Column stacks them; both only set orientation and
        /// size.
        /// </summary>
        private static LayoutPanel Row(GridLength width, GridLength height, params ILayoutPanelElement[] children) =>
            Panel(Orientation.Horizontal, width, height, children);

        private static LayoutPanel Column(GridLength width, GridLength height, params ILayoutPanelElement[] children) =>
            Panel(Orientation.Vertical, width, height, children);

        private static LayoutPanel Panel(Orientation orientation, GridLength width, GridLength height, ILayoutPanelElement[] children)
        {
            LayoutPanel panel = new() { Orientation = orientation, DockWidth = width, DockHeight = height };
            foreach (ILayoutPanelElement child in children) panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// Star sizes are proportional shares. Example: in a row weighted 2, 5 and 2.6, the middle
        /// child gets 5/9.6, about 52% of the width.
        /// </summary>
        private static GridLength Star(double value = 1) => new(value, GridUnitType.Star);

        private LayoutRoot FactoryLayout(string key)
        {
            // Work areas under 1500 wide shift the star weights toward the playlist and side
            // columns.
            bool narrow = SystemParameters.WorkArea.Width < 1500;
            // Any key other than TV or Streaming gets the Radio layout, including user workspaces
            // whose files could not be loaded. Radio example: header 1.15 against 6.85 gives the
            // header 1.15/8, about 14% of the height; in TV the mixer's 11 against 9 gives it 55%.
            LayoutPanel root = key switch
            {
                WorkspaceTv => Column(Star(), Star(),
                    Pane(Star(), Star(11), "mixer"),
                    Row(Star(), Star(9),
                        Column(Star(narrow ? 3 : 3.6), Star(),
                            Pane(Star(), Star(2.2), "inputs"),
                            Pane(Star(), Star(), "graphics")),
                        Pane(Star(narrow ? 1.5 : 2), Star(), "audioMixer"),
                        Pane(Star(narrow ? 3.8 : 3.2), Star(), "playlist", "pads", "schedule", "commercials", "log", "files"))),
                WorkspaceStreaming => Row(Star(), Star(),
                    Pane(Star(narrow ? 3.2 : 2.6), Star(), "streaming"),
                    Pane(Star(), Star(), "monitor")),
                _ => Column(Star(), Star(),
                    Pane(Star(), Star(1.15), "header"),
                    Row(Star(), Star(6.85),
                        Column(Star(narrow ? 2 : 2.3), Star(),
                            Pane(Star(), Star(1.1), "monitor"),
                            Pane(Star(), Star(), "files", "inputs")),
                        Column(Star(5), Star(),
                            Pane(Star(), Star(2.9), "playlist"),
                            Pane(Star(), Star(1.7), "pads", "audioMixer")),
                        Pane(Star(narrow ? 2.8 : 2.6), Star(), "schedule", "commercials", "log", "graphics")))
            };
            // Each id appears at most once per layout because every view is a single cached
            // instance; panels left out here can be added later from the Ventanas menu.
            return new LayoutRoot { RootPanel = root };
        }

        private void AddPanel(string id)
        {
            // Panels the layout lacks (new AUX, Community, or one toggled on from the menu) dock
            // on the right edge and take focus.
            LayoutAnchorable panel = Anchorable(id);
            panel.AddToLayout(Dock, AnchorableShowStrategy.Right);
            panel.IsActive = true;
        }

        /// <summary>
        /// Menu width cached by FitTitleBar; zero means not measured yet.
        /// </summary>
        private double _menuWidth;
        private DispatcherTimer? _emptyCheck;
        /// <summary>Muestra el aviso de espacio vacío mientras no haya ningún
        /// panel visible; se oculta solo en cuanto vuelve alguno.</summary>
        private void StartEmptyWorkspaceCheck()
        {
            // Loaded can run more than once; the guard keeps a single timer.
            if (_emptyCheck != null) return;
            // Polls once a second instead of following every show and hide event.
            _emptyCheck = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _emptyCheck.Tick += (_, _) =>
            {
                // With no layout at all the sequence is empty, Any gives false and the hint is
                // shown.
                Visibility v = LayoutPanels().Any(d => d.IsVisible)
                    ? Visibility.Collapsed : Visibility.Visible;
                // Visibility is written only when it actually changes.
                if (EmptyWorkspaceHint.Visibility != v)
                    EmptyWorkspaceHint.Visibility = v;
            };
            _emptyCheck.Start();
        }
        private void ResetEmptyWorkspace_Click(object sender, RoutedEventArgs e) => ResetWorkspace();

        /// <summary>
        /// Null until the first ApplyMenuLayout, so the first call always rearranges the menus.
        /// </summary>
        private MenuLayout? _menuLayout;
        private List<MenuItem>? _topMenus;
        private MenuItem? _menuMore, _menuAll;
        private enum MenuLayout { Full, More, Hamburger }

        /// <summary>
        /// All anchorables in the current layout tree; an empty sequence when Dock.Layout is null.
        /// </summary>
        private IEnumerable<AvalonDock.Layout.LayoutAnchorable> LayoutPanels() =>
            Dock.Layout?.Descendents().OfType<AvalonDock.Layout.LayoutAnchorable>() ?? [];

        /// <summary>
        /// Panels are found by ContentId only; titles are never compared.
        /// </summary>
        private AvalonDock.Layout.LayoutAnchorable? FindPanel(string id) =>
            LayoutPanels().FirstOrDefault(a => a.ContentId == id);

        private bool IsPanelVisible(string id) =>
            FindPanel(id) is { IsVisible: true };

        /// <summary>
        /// Stricter than IsPanelVisible: the panel must also be the selected tab of its pane, so a
        /// visible panel behind another tab reads as not in front.
        /// </summary>
        private bool IsPanelInFront(string id) =>
            FindPanel(id) is { IsVisible: true, IsSelected: true };

        private void DetachViews()
        {
            // The snapshot is taken before Content is changed. Every view is released from its old
            // anchorable so the next layout can host it, since a WPF element can have only one
            // parent.
            foreach (LayoutContent content in Dock.Layout?.Descendents().OfType<LayoutContent>().ToList()
                                              ?? new List<LayoutContent>())
                content.Content = null;
        }

        // ---------- restauración y menú Ventanas ----------

        private void RestoreLayout()
        {
            // Sizes of 100 or less are treated as never saved. Example: a stored 2560×1400 on a
            // 1920-wide screen with a 1040 work area becomes 1900×1020.
            AppSettings s = _vm.Settings;
            // Sin pasarse del tamaño de la pantalla.
            double maxWidth = SystemParameters.PrimaryScreenWidth;
            double maxHeight = SystemParameters.WorkArea.Height;
            if (s.WindowWidth > 100 && s.WindowHeight > 100)
            {
                Width = Math.Min(s.WindowWidth, maxWidth - 20);
                Height = Math.Min(s.WindowHeight, maxHeight - 20);
            }
        }

        private void MenuWindows_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Los submenús (AUX, Espacio de trabajo, Tema) también lo disparan.
            if (e.OriginalSource != MenuWindows) return;

            // The whole menu is rebuilt on every opening, so checks reflect the current panels,
            // lock and theme.
            bool locked = _vm.Settings.LockPanels;
            MenuWindows.Items.Clear();
            // Fixed panels first, in the order of Panels; with panels locked they are disabled and
            // the tooltip says why.
            foreach ((string id, string title) in Panels)
            {
                MenuItem item = new()
                {
                    Header = title,
                    IsCheckable = true,
                    IsChecked = IsPanelInFront(id),
                    IsEnabled = !locked,
                    Tag = id,
                    ToolTip = locked ? "Desbloquea los paneles para mostrar u ocultar" : null
                };
                item.Click += PanelToggle_Click;
                MenuWindows.Items.Add(item);
            }
            // AUX submenu next, then the workspace list, the lock switch, the theme and touch
            // mode.
            MenuWindows.Items.Add(AuxWindowsMenu(locked));
            MenuWindows.Items.Add(new Separator());

            MenuItem workspaces = new() { Header = "Espacio de trabajo" };
            foreach (System.Windows.Controls.Control item in WorkspaceMenuItems(includeFactory: true))
                workspaces.Items.Add(item);
            MenuWindows.Items.Add(workspaces);
            MenuWindows.Items.Add(new Separator());

            MenuItem lockItem = new()
            {
                Header = "Bloquear paneles",
                IsCheckable = true,
                IsChecked = locked,
                ToolTip = "Que ningún panel se mueva, flote ni se cierre sin querer mientras se está al aire"
            };
            // WPF has already flipped IsChecked when Click runs, so it holds the new lock state,
            // which is saved and then applied to every panel currently in the layout.
            lockItem.Click += (_, _) =>
            {
                _vm.Settings.LockPanels = lockItem.IsChecked;
                _vm.SaveSettings();
                ApplyPanelLock();
                _vm.Logger.Info(lockItem.IsChecked ? "Paneles bloqueados" : "Paneles desbloqueados");
            };
            MenuWindows.Items.Add(lockItem);
            MenuWindows.Items.Add(new Separator());

            // The three theme items are separate checkables; because the menu is rebuilt on each
            // opening, only the current mode appears checked.
            MenuItem theme = new() { Header = "Tema" };
            theme.Items.Add(Check("Según Windows", ThemeService.Mode == ThemePreference.System, ThemeSystem_Click));
            theme.Items.Add(Check("Día", ThemeService.Mode == ThemePreference.Light, ThemeLight_Click));
            theme.Items.Add(Check("Noche", ThemeService.Mode == ThemePreference.Dark, ThemeDark_Click));
            MenuWindows.Items.Add(theme);

            MenuItem touch = Check("Modo táctil", _vm.Settings.TouchMode, TouchMode_Click);
            touch.ToolTip = "Botones, filas y transporte más grandes, para pantallas táctiles";
            MenuWindows.Items.Add(touch);
        }

        /// <summary>
        /// Builds a checkable menu item with its initial check and click handler.
        /// </summary>
        private static MenuItem Check(string header, bool isChecked, RoutedEventHandler click)
        {
            MenuItem item = new() { Header = header, IsCheckable = true, IsChecked = isChecked };
            item.Click += click;
            return item;
        }

        private void PanelToggle_Click(object sender, RoutedEventArgs e)
        {
            // Only menu items whose Tag holds a panel id are handled; anything else is ignored.
            if (sender is not MenuItem { Tag: string id } item) return;
            LayoutAnchorable? panel = FindPanel(id);
            // WPF flips IsChecked before Click, so it holds the requested state: checked shows the
            // panel, adding it if the layout lacks it, and unchecked hides it. An absent panel
            // that is unchecked does nothing.
            if (item.IsChecked)
            {
                if (panel is null)
                {
                    AddPanel(id);
                    return;
                }
                panel.Show();
                panel.IsSelected = true;
                panel.IsActive = true;
            }
            else panel?.Hide();
        }

        private void Community_Click(object sender, RoutedEventArgs e)
        {
            // A toggle: Community is hidden when it is already the visible front tab; otherwise it
            // is shown or added.
            LayoutAnchorable? panel = FindPanel("community");
            if (panel is { IsVisible: true, IsSelected: true })
            {
                panel.Hide();
                return;
            }
            if (panel is null) AddPanel("community");
            else
            {
                panel.Show();
                panel.IsSelected = true;
                panel.IsActive = true;
            }
            // Applies the lock so a newly added Community panel gets the same flags as the rest.
            ApplyPanelLock();
        }

        /// <summary>Pista seleccionada en la playlist (objetivo de Cue).</summary>
        private PlaylistItem? SelectedTrack => _views.TryGetValue("playlist", out var v)
            ? (v as PlaylistPanel)?.SelectedTrack : null;

        /// <summary>
        /// Menu commands forward to this window's PlaylistController; commands that insert
        /// something pass SelectedTrack, which is null when the playlist panel was never created or
        /// nothing is selected.
        /// </summary>
        private void AddFiles_Click(object s, RoutedEventArgs e) => Playlist.AddFiles();
        private void AddFolder_Click(object s, RoutedEventArgs e) => Playlist.AddFolder();
        private void AddStream_Click(object s, RoutedEventArgs e) => Playlist.AddStream(SelectedTrack);
        private void AddLive_Click(object s, RoutedEventArgs e) => Playlist.AddLiveInput(SelectedTrack);
        private void AddBlock_Click(object s, RoutedEventArgs e) => Playlist.AddBlock(SelectedTrack);
        private void AddTime_Click(object s, RoutedEventArgs e) => Playlist.AddTimeAnnouncement(SelectedTrack);
        private void AddPause_Click(object s, RoutedEventArgs e) => Playlist.AddPause(SelectedTrack);
        private void AddStop_Click(object s, RoutedEventArgs e) => Playlist.AddStopCommand(SelectedTrack);
        private void AddRandom_Click(object s, RoutedEventArgs e) => Playlist.AddRandomFromFolder(SelectedTrack);
        private void Shuffle_Click(object s, RoutedEventArgs e) => Playlist.Shuffle();
        private void SortByTitle_Click(object s, RoutedEventArgs e) => Playlist.SortByTitle();
        private void SortByArtist_Click(object s, RoutedEventArgs e) => Playlist.SortByArtist();
        private void SortByDuration_Click(object s, RoutedEventArgs e) => Playlist.SortByDuration();
        private void RefreshDurations_Click(object s, RoutedEventArgs e) => Playlist.RefreshDurations();
        private void RemoveDuplicates_Click(object s, RoutedEventArgs e) => Playlist.RemoveDuplicates();
        private void RemoveMissing_Click(object s, RoutedEventArgs e) => Playlist.RemoveMissing();
        private void ClearPlaylist_Click(object s, RoutedEventArgs e) => Playlist.Clear();
        private void ExportPlaylistCsv_Click(object s, RoutedEventArgs e) => Playlist.ExportCsv();

        /// <summary>Atajos de playlist, propios de la ventana y sin competir con
        /// los globales ni con el mezclador. Solo actúan si el foco no está en
        /// una caja de texto, para no robarle la letra al que está escribiendo.</summary>
        private void ListShortcuts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Stops when an earlier handler took the key, before startup, or when the focus is in
            // a text field.
            if (e.Handled || _vm is null || IsTyping(e.OriginalSource)) return;
            var m = Keyboard.Modifiers;

            // Exact modifier equality: Ctrl+Shift+A adds files, but Ctrl+Alt+Shift+A falls through
            // to the Ctrl-only check and is ignored there too.
            if (m == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                switch (e.Key)
                {
                    case Key.A: Playlist.AddFiles(); break;
                    case Key.F: Playlist.AddFolder(); break;
                    // Other Ctrl+Shift keys return without marking the event, so later handlers
                    // still see them.
                    default: return;
                }
                e.Handled = true;
                return;
            }

            // Ctrl-only letters follow; every other combination is left alone.
            if (m != ModifierKeys.Control) return;
            switch (e.Key)
            {
                case Key.D: Playlist.RemoveDuplicates(); break;
                case Key.H: Playlist.AddTimeAnnouncement(SelectedTrack); break;
                case Key.U: Playlist.AddStream(SelectedTrack); break;
                case Key.P: Playlist.AddPause(SelectedTrack); break;
                case Key.T: Playlist.AddStopCommand(SelectedTrack); break;
                case Key.R: Playlist.AddRandomFromFolder(SelectedTrack); break;
                case Key.K: Playlist.Shuffle(); break;
                default: return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// The controller is fetched through For(this) on every access and not cached in this
        /// window.
        /// </summary>
        private PlaylistController Playlist => PlaylistController.For(this);

        /// <summary>Agendado de series y log de transmisión: la ventana solo
        /// recoge el gesto y delega al controlador.</summary>
        private ScheduleController Schedule => ScheduleController.For(this);

        /// <summary>
        /// The same commands are also reached through Ctrl+N, Ctrl+O, Ctrl+S and Ctrl+W in
        /// GlobalShortcuts_PreviewKeyDown.
        /// </summary>
        private void NewPlaylist_Click(object sender, RoutedEventArgs e) => Playlist.New();
        private void OpenPlaylist_Click(object sender, RoutedEventArgs e) => Playlist.Open();
        private void SavePlaylist_Click(object sender, RoutedEventArgs e) => Playlist.Save();
        private void SavePlaylistAs_Click(object sender, RoutedEventArgs e) => Playlist.SaveAs();
        private void ClosePlaylist_Click(object sender, RoutedEventArgs e) => Playlist.Close();
        private void PlayThisList_Click(object sender, RoutedEventArgs e) => Playlist.PlayList(null, SelectedTrack, false);
        private void Exit_Click(object sender, RoutedEventArgs e) => Close();

        private void MenuRecent_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Rebuilt on each opening from storage, keeping only paths that still exist on disk.
            MenuRecent.Items.Clear();
            List<string> recent = _vm.Storage.LoadRecentPlaylists().Where(File.Exists).ToList();
            // With nothing left, a single disabled placeholder replaces the XAML one.
            if (recent.Count == 0)
            {
                MenuRecent.Items.Add(new MenuItem { Header = "(vacío)", IsEnabled = false });
                return;
            }
            foreach (string path in recent)
            {
                // Shows the file name, with the full path as tooltip; each click handler captures
                // its own path.
                MenuItem item = new() { Header = Path.GetFileName(path), ToolTip = path };
                item.Click += (_, _) => Playlist.OpenRecent(path);
                MenuRecent.Items.Add(item);
            }
        }

        private void NewEvent_Click(object sender, RoutedEventArgs e) => Schedule.New();
        private void ScheduleSeries_Click(object sender, RoutedEventArgs e) => Schedule.ScheduleSeries();
        private void TransmissionLog_Click(object sender, RoutedEventArgs e) => Schedule.ShowTransmissionLog();

        // ---------- reproducción ----------

        private void MenuPlayback_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Checks and labels are refreshed from settings and live state on every opening, since
            // they can change elsewhere.
            AppSettings s = _vm.Settings;
            MenuResume.IsChecked = s.ResumeAfterRestart;
            MenuNowPlaying.IsChecked = s.ShowNowPlayingCaption;
            PlayModeMenu.Fill(MenuMode, _vm);
            MenuCueStop.IsEnabled = _vm.Cue.HasFile;
            MenuPisador.IsChecked = _vm.PisadorOn;
            // Only the last folder name is shown; the trailing backslash is trimmed first,
            // otherwise GetFileName would return an empty string. Example: a folder ending in
            // "Relleno\" shows "Relleno".
            MenuFiller.Header = string.IsNullOrWhiteSpace(s.FillerFolder)
                ? "Relleno de emergencia... (sin configurar)"
                : "Relleno de emergencia: " + Path.GetFileName(s.FillerFolder.TrimEnd('\\'));
        }

        /// <summary>
        /// Both checkable options share this handler, so both values are written and saved
        /// whichever one was clicked.
        /// </summary>
        private void PlaybackOption_Click(object sender, RoutedEventArgs e)
        {
            AppSettings s = _vm.Settings;
            s.ResumeAfterRestart = MenuResume.IsChecked;
            s.ShowNowPlayingCaption = MenuNowPlaying.IsChecked;
            _vm.SaveSettings();
        }

        private void FillerFolder_Click(object sender, RoutedEventArgs e)
        {
            AppSettings s = _vm.Settings;
            // With a folder already set, Cancel keeps it, No clears and saves, and Yes goes on to
            // pick another.
            if (!string.IsNullOrWhiteSpace(s.FillerFolder))
            {
                MessageBoxResult answer = ThemedMessageBox.Show(this,
                    $"Carpeta de relleno actual:\n{s.FillerFolder}\n\n¿Elegir otra? (No = desactivar el relleno)",
                    "Relleno de emergencia", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return;
                if (answer == MessageBoxResult.No)
                {
                    s.FillerFolder = string.Empty;
                    _vm.SaveSettings();
                    return;
                }
            }

            OpenFolderDialog dlg = new()
            {
                Title = "Carpeta de relleno de emergencia (idealmente en otro disco que la música principal)"
            };
            if (dlg.ShowDialog(this) != true) return;

            // Counts supported media only in the top folder, not its subfolders; a folder with
            // none is refused and the old setting is kept.
            int count = Directory.EnumerateFiles(dlg.FolderName).Count(MediaTypeDetector.IsSupportedMedia);
            if (count == 0)
            {
                ThemedMessageBox.Show(this, "Esa carpeta no tiene archivos de audio ni video.", "ZenvaTec");
                return;
            }
            // Saved only after the count check passed.
            s.FillerFolder = dlg.FolderName;
            _vm.SaveSettings();
            ThemedMessageBox.Show(this, $"Relleno configurado: {count} archivos.\n\n" +
                "Sonarán al azar si la playlist principal falla varias veces seguidas.", "ZenvaTec");
        }

        /// <summary>
        /// Items under Ajustes may carry a tab name in Tag, such as "Clima"; items without a Tag
        /// open the dialog on its default tab.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e) =>
            OpenSettings((sender as MenuItem)?.Tag as string);

        public void OpenSettings(string? tab = null)
        {
            // The dialog receives the live settings, the audio devices, hardware information and
            // callbacks for retesting encoders and previewing the now-playing caption.
            SettingsDialog dlg = new(_vm.Settings, _vm.Playback.GetAudioDevices(), _vm.Hardware,
                _vm.RetestEncodersAsync, cfg => _vm.ShowNowPlayingCaption(cfg, null))
            {
                Owner = this,
                OutputsActive = _vm.Outputs.Active.Count > 0,
                ComposerStatus = _vm.ComposerStatus
            };
            dlg.SetWeather(_vm.Weather, _vm.PreviewWeatherAsync);
            dlg.SetLoudness(_vm.LoudnessStatus, _vm.ClearLoudnessCache);
            // The trailing click hints are cut from the license text before it is shown in the
            // dialog.
            string license = _vm.LicenseDetail
                .Replace(" Clic para ver tu licencia.", "")
                .Replace(" Clic para ver las ediciones.", "");
            // The license dialog is owned by the settings dialog, so it opens above it.
            dlg.SetLicense(license, () => new LicenseDialog(_vm.License) { Owner = dlg }.ShowDialog());
            if (tab != null) dlg.ShowTab(tab);
            // Cancel returns before anything is saved or applied.
            if (dlg.ShowDialog() != true) return;

            // After OK the settings are saved first, then every value is pushed to the part that
            // uses it.
            _vm.SaveSettings();
            _vm.Outputs.SetProgramFormat(OutputManager.ProgramFormat(_vm.Settings));
            _vm.ApplyWitness();
            _vm.Silence.LimitSeconds = _vm.Settings.SilenceSeconds;
            _vm.ApplyDuck();
            // The performance mode is switched only when it differs from the current choice; the
            // other values are applied unconditionally.
            if (Performance.Choice != _vm.Settings.PerformanceMode)
                _vm.SetPerformanceMode(_vm.Settings.PerformanceMode);
            _vm.SetGpuDecoding(_vm.Settings.GpuDecoding);
            _vm.SetGpuCompose(_vm.Settings.GpuCompose);
            _vm.Volume = _vm.Settings.DefaultVolume;
            // The play mode is parsed from its stored text form.
            _vm.PlayMode = PlayModes.Parse(_vm.Settings.PlayMode, true, false);
        }

        /// <summary>
        /// The check reflects AutostartHelper's answer each time the menu opens, not a stored
        /// setting.
        /// </summary>
        private void MenuFile_SubmenuOpened(object sender, RoutedEventArgs e) =>
            MenuAutostart.IsChecked = AutostartHelper.IsEnabled();

        /// <summary>
        /// WPF has already flipped the check when Click runs; on failure the check is reset from
        /// the real state and the error message is shown.
        /// </summary>
        private void Autostart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AutostartHelper.SetEnabled(MenuAutostart.IsChecked);
                _vm.Logger.Info(MenuAutostart.IsChecked ? "Inicio con Windows activado" : "Inicio con Windows desactivado");
            }
            catch (Exception ex)
            {
                MenuAutostart.IsChecked = AutostartHelper.IsEnabled();
                ThemedMessageBox.Show(this, "No se pudo cambiar el inicio automático: " + ex.Message, "ZenvaTec");
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            // The same click hints are removed as in OpenSettings before the text reaches the
            // About dialog.
            string license = _vm.LicenseDetail
                .Replace(" Clic para ver tu licencia.", "")
                .Replace(" Clic para ver las ediciones.", "");
            new AboutDialog(MainViewModel.AppVersion, license) { Owner = this }.ShowDialog();
        }

        private void Shortcuts_Click(object sender, RoutedEventArgs e) => ShowShortcuts();

        /// <summary>El foco está en un cuadro donde se escribe: las teclas sueltas
        /// son del texto, no atajos.</summary>
        private static bool IsTyping(object source) =>
            source is TextBox or PasswordBox or ComboBox { IsEditable: true }
            || source is DependencyObject element && VisualTree.FindAncestor<TextBox>(element) != null;

        /// <summary>
        /// async void because it is fired from clicks and key presses; a non-null message from
        /// SayTimeAsync is shown as a warning, while null shows nothing.
        /// </summary>
        public async void SayTime()
        {
            string? message = await _vm.SayTimeAsync();
            if (message != null)
                ThemedMessageBox.Show(this, message, "Hora", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Clock_Click(object sender, MouseButtonEventArgs e) => SayTime();

        /// <summary>
        /// The help text lists the shortcuts handled in this window and the rest of the program; it
        /// is plain text and not generated from the handlers.
        /// </summary>
        private void ShowShortcuts()
        {
            ThemedMessageBox.Show(this,
                "Generales\n" +
                "Ctrl+N  nueva lista · Ctrl+O  abrir M3U (pestaña nueva) · Ctrl+S  guardar · Ctrl+W  cerrar lista\n" +
                "Ctrl+F  ajuste al aire (Encajar / Llenar / Estirar) · Ctrl+L  registro de emisión · Ctrl+,  preferencias · F1  esta ayuda\n" +
                "\n" +
                "Playlist\n" +
                "Supr  quitar la selección · Alt+↑ / Alt+↓  mover · doble clic  emitir (en otra pestaña, la pasa al aire)\n" +
                "Ctrl+Espacio  escuchar la pista elegida en auriculares\n" +
                "Ctrl+C / Ctrl+X / Ctrl+V  copiar, cortar y pegar pistas (también entre pestañas)\n" +
                "Arrastrar pistas a otra pestaña  copia (con Mayús, mueve)\n" +
                "\n" +
                "Lista (lo nuevo va después de la fila elegida)\n" +
                "Ctrl+Mayús+A  agregar pistas · Ctrl+Mayús+F  agregar carpeta · Ctrl+U  radio o URL\n" +
                "Ctrl+H  locución de hora · Ctrl+P  pausa · Ctrl+T  parar la automatización\n" +
                "Ctrl+R  pista al azar de una carpeta · Ctrl+K  barajar · Ctrl+D  quitar duplicados\n" +
                "\n" +
                "Playlist al aire (una tecla, fuera de un cuadro de texto)\n" +
                "Espacio o P  Play/Pausa · N  siguiente · S  Stop · F  Fade out y siguiente\n" +
                "A  Auto · R  Repeat (Auto → Repeat All → Repeat One) · X  Shuffle · M  Manual\n" +
                "Con el mezclador a la vista, Espacio es CUT; la tecla de un botón de la botonera es del botón.\n" +
                "\n" +
                "Al aire\n" +
                "T  Ducking · H  decir la hora (también con clic en el reloj)\n" +
                "\n" +
                "Botonera\n" +
                "Clic o su tecla  al aire · Ctrl+clic  solo en auriculares · Esc  cortar todo\n" +
                "\n" +
                "Mezclador (solo en modo TV)\n" +
                "Espacio  CUT · Enter  FADE\n" +
                "1 … 9  entrada a Preview · Ctrl+1 … 9  entrada a Program",
                "Atajos de teclado", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void GlobalShortcuts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // First of the key handlers and it ignores e.Handled; nothing happens before startup.
            if (_vm is null) return;
            // F1 works everywhere, even inside a text box.
            if (e.Key == Key.F1)
            {
                ShowShortcuts();
                e.Handled = true;
                return;
            }

            // H and T act only without modifiers and outside text fields, so typing those letters
            // still reaches the field.
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.H or Key.T && !IsTyping(e.OriginalSource))
            {
                if (e.Key == Key.T) _vm.TogglePisador();
                else SayTime();
                e.Handled = true;
                return;
            }

            // Ctrl shortcuts are not filtered by IsTyping, so they act even while the focus is in
            // a text box.
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            switch (e.Key)
            {
                case Key.N: Playlist.New(); break;
                case Key.O: Playlist.Open(); break;
                case Key.S: Playlist.Save(); break;
                case Key.W: Playlist.Close(); break;
                case Key.L: Schedule.ShowTransmissionLog(); break;
                case Key.F:
                {
                    // CycleProgramFit returns null when there is nothing to change, and then
                    // nothing is logged.
                    string? fit = _vm.Switcher.CycleProgramFit();
                    if (fit != null) _vm.Logger.Info($"Ajuste de la entrada al aire: {fit} (Ctrl+F)");
                    break;
                }
                case Key.OemComma: OpenSettings(); break;
                // Unlisted Ctrl keys return without marking the event handled.
                default: return;
            }
            e.Handled = true;
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e) => _vm.TogglePlayPause();
        private void StopPlayback_Click(object sender, RoutedEventArgs e) => _vm.Stop();
        private void NextTrack_Click(object sender, RoutedEventArgs e) => _vm.PlayNext(false);
        private void PreviousTrack_Click(object sender, RoutedEventArgs e) => _vm.PlayPrevious();
        private void FadeNext_Click(object sender, RoutedEventArgs e) => _vm.FadeOutAndNext();

        private void CueSelected_Click(object sender, RoutedEventArgs e)
        {
            // Only a created playlist panel whose CueSelected returns true counts; otherwise the
            // hint below is shown.
            if (_views.TryGetValue("playlist", out var v) && v is PlaylistPanel panel && panel.CueSelected()) return;
            ThemedMessageBox.Show(this,
                "Elige primero una pista de la playlist (un archivo, no una entrada en vivo ni un bloque).",
                "Cue", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void CueStop_Click(object sender, RoutedEventArgs e) => CueWindow.CloseIfOpen();

        private void License_Click(object sender, RoutedEventArgs e) => ProGate.For(this).ShowLicense();

        private void Donate_Click(object sender, RoutedEventArgs e) => LicenseDialog.Open("https://paypal.me/ejemplo");

        private void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            // With no pending update the version text is empty.
            string version = _vm.Updates?.Pending?.Version?.ToString() ?? "";
            // A running stream or recording turns the question into a warning that says the output
            // will be interrupted.
            bool onAir = _vm.Streaming.IsStreaming || _vm.Recording.IsRecording;
            string message = $"Se instala la versión {version} y ZenvaTec se vuelve a abrir solo en unos segundos."
                + (onAir
                    ? "\n\nAtención: hay una transmisión o grabación en curso y se cortará unos segundos. " +
                      "Si prefieres, déjalo para después: se instala sola cuando cierres ZenvaTec."
                    : "")
                + "\n\n¿Actualizar ahora?";
            // Only an explicit Yes installs; any other answer leaves the update pending.
            if (ThemedMessageBox.Show(this, message, "Actualizar ZenvaTec", MessageBoxButton.YesNo,
                    onAir ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _vm.Updates?.ApplyNowAndRestart();
        }

        /// <summary>
        /// WPF has already flipped the check, so its new state goes straight into PisadorOn.
        /// </summary>
        private void PisadorMenu_Click(object sender, RoutedEventArgs e) => _vm.PisadorOn = MenuPisador.IsChecked;

        private void PisadorSettingsMenu_Click(object sender, RoutedEventArgs e) => OpenPisadorSettings();

        public void OpenPisadorSettings()
        {
            // The dialog receives callbacks to apply duck settings and switch the Pisador live;
            // settings are saved only when it closes with OK.
            PisadorDialog dlg = new(_vm.Settings, _vm.ApplyDuck, on => _vm.PisadorOn = on, _vm.PisadorOn) { Owner = this };
            if (dlg.ShowDialog() == true) _vm.SaveSettings();
        }

        private void SayTimeMenu_Click(object sender, RoutedEventArgs e) => SayTime();

        private async void SayWeatherMenu_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as SayTime: a returned message is shown as a warning, null shows
            // nothing.
            string? message = await _vm.SayWeatherAsync();
            if (message != null)
                ThemedMessageBox.Show(this, message, "Clima", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void WeatherSettingsMenu_Click(object sender, RoutedEventArgs e) => OpenSettings("Clima");

        // ---------- mezclador, gráficos y salidas ----------

        private void MenuMixer_SubmenuOpened(object sender, RoutedEventArgs e) =>
            MenuFtb.IsChecked = _vm.Engine.Video.IsFadedToBlack;

        private void AddInput_Click(object sender, RoutedEventArgs e)
        {
            // The ProGate check on the current input count runs first; when it refuses, the dialog
            // never opens.
            if (!ProGate.For(this).MoreInputs(_vm.Switcher.UserInputCount)) return;
            AddInputDialog dlg = new() { Owner = this };
            // Only an OK with a non-null result adds an input.
            if (dlg.ShowDialog() == true && dlg.Result != null)
                _vm.Switcher.AddInput(dlg.Result);
        }

        private void Cut_Click(object sender, RoutedEventArgs e) => _vm.Switcher.Cut();
        private void Fade_Click(object sender, RoutedEventArgs e) => _vm.Switcher.Fade();
        private void FadeToBlack_Click(object sender, RoutedEventArgs e) => _vm.Switcher.FadeToBlack();
        private void AutomationToAir_Click(object sender, RoutedEventArgs e) => _vm.Switcher.TakeAutomationToAir("menú Mezclador");

        /// <summary>
        /// Fetched through For(this) on every access, like the other controllers.
        /// </summary>
        private GraphicsController Graphics => GraphicsController.For(this);

        /// <summary>
        /// The item is enabled only while some graphic is active.
        /// </summary>
        private void MenuGraphics_SubmenuOpened(object sender, RoutedEventArgs e) =>
            MenuGraphicsOff.IsEnabled = _vm.Graphics.AnyActive;

        private void AddLogo_Click(object sender, RoutedEventArgs e) => Graphics.AddLogo();
        private void AddTitle_Click(object sender, RoutedEventArgs e) => Graphics.AddTitle();
        private void AddBanner_Click(object sender, RoutedEventArgs e) => Graphics.AddBanner();
        private void AddTicker_Click(object sender, RoutedEventArgs e) => Graphics.AddTicker();
        private void AddClock_Click(object sender, RoutedEventArgs e) => Graphics.AddClock();
        private void TitleTemplates_Click(object sender, RoutedEventArgs e) => TemplatesController.For(this).OpenGallery(null, null);
        private void BrandColors_Click(object sender, RoutedEventArgs e) => TemplatesController.For(this).EditBrand(null);
        private void ImportVmixTitles_Click(object sender, RoutedEventArgs e) => TemplatesController.For(this).ImportVmixFromMenu();
        private void GraphicsOff_Click(object sender, RoutedEventArgs e) => _vm.Graphics.ClearAll();

        private void MenuOutputs_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Checks are refreshed from live state on each opening.
            MenuRecord.IsChecked = _vm.Recording.IsRecording;
            MenuStream.IsChecked = _vm.Streaming.IsStreaming;
            // Without outputs the HDMI item shows unchecked.
            MenuHdmi.IsChecked = StatusBar.Outputs?.HdmiOn ?? false;
        }

        private void Record_Click(object sender, RoutedEventArgs e) => StatusBar.Outputs?.ToggleRecording();
        private void RecordOptions_Click(object sender, RoutedEventArgs e) => StatusBar.Outputs?.RecordingOptions();
        private void Stream_Click(object sender, RoutedEventArgs e) => StatusBar.Outputs?.ToggleStreaming();
        private void Hdmi_Click(object sender, RoutedEventArgs e) => StatusBar.ToggleHdmi();

        // ---------- atajos de botonera, transporte y mezclador ----------

        private void PadShortcuts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Works only while the pads panel is visible, and leaves keys typed into a TextBox
            // alone.
            if (e.Handled || e.OriginalSource is TextBox || _vm is null || !IsPanelVisible("pads")) return;

            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key is Key.PageUp or Key.PageDown)
            {
                // A MaxPadPages of 0 means no limit. Example: PageCount 8 and MaxPadPages 3 gives
                // 3 pages; PageDown on page 2 computes 3, which is out of range, so the page stays
                // and the key is still consumed.
                int maxPages = _vm.Entitlements.MaxPadPages;
                int pages = maxPages == 0 ? _vm.Pads.PageCount : Math.Min(maxPages, _vm.Pads.PageCount);
                int page = _vm.Pads.Page + (e.Key == Key.PageDown ? 1 : -1);
                if (page >= 0 && page < pages) _vm.Pads.Page = page;
                e.Handled = true;
                return;
            }

            if (Keyboard.Modifiers != ModifierKeys.None) return;
            // Esc stops all pads only while one is playing; otherwise it passes on to later
            // handlers.
            if (e.Key == Key.Escape && _vm.Pads.AnyPlaying)
            {
                _vm.Pads.StopAll();
                e.Handled = true;
                return;
            }
            // Con el mezclador a la vista, los dígitos de la fila superior son suyos.
            if (PadKeys.IsTopRowDigit(e.Key) && IsPanelVisible("mixer")) return;
            // The key is marked handled only when a pad was actually triggered, so unused keys
            // reach PlayShortcuts.
            string? key = PadKeys.FromKey(e.Key);
            if (key != null && _vm.Pads.TriggerKey(key)) e.Handled = true;
        }

        private void PlayShortcuts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only unmodified keys outside text fields, and only when no earlier handler has
            // claimed them.
            if (e.Handled || _vm is null || Keyboard.Modifiers != ModifierKeys.None || IsTyping(e.OriginalSource)) return;
            // Espacio sobre un botón es el clic de ese botón.
            if (e.Key == Key.Space && e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase) return;

            // Space and P share play/pause; any other key returns without being consumed.
            switch (e.Key)
            {
                case Key.Space:
                case Key.P: _vm.TogglePlayPause(); break;
                case Key.N: _vm.PlayNext(false); break;
                case Key.S: _vm.Stop(); break;
                case Key.F: _vm.FadeOutAndNext(); break;
                case Key.A: _vm.PlayMode = PlayMode.Auto; break;
                case Key.M: _vm.PlayMode = PlayMode.Manual; break;
                case Key.R: _vm.CycleRepeat(); break;
                case Key.X: _vm.PlayMode = PlayMode.Shuffle; break;
                default: return;
            }
            e.Handled = true;
        }

        private void MixerShortcuts_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys typed into a TextBox are left alone; the handler also ignores e.Handled.
            if (e.OriginalSource is TextBox) return;
            // The mixer keys exist only while the mixer panel is visible, which in the factory
            // layouts happens only in TV.
            if (_vm is null || !IsPanelVisible("mixer")) return;

            SwitcherViewModel switcher = _vm.Switcher;
            // Enter and Space are CUT and FADE only without modifiers and when the focus is not in
            // a list or button.
            bool cutOrFade = e.Key is Key.Enter or Key.Space;
            // En listas y botones, Enter y Espacio siguen siendo suyos.
            if (cutOrFade && FocusIsInList(e.OriginalSource as DependencyObject)) return;
            if (cutOrFade && Keyboard.Modifiers != ModifierKeys.None) return;

            if (e.Key == Key.Space)
            {
                switcher.Cut();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Enter)
            {
                switcher.Fade();
                e.Handled = true;
                return;
            }
            // Shift with 1 to 4 toggles an overlay channel and is checked before the plain digits.
            // Example: Shift+3 gives D3 − D1 + 1 = 3.
            if (e.Key >= Key.D1 && e.Key <= Key.D4 && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                switcher.ToggleOverlayChannel(e.Key - Key.D1 + 1);
                e.Handled = true;
                return;
            }
            // 1 to 9 on the top row select an input, with Ctrl sending it to Program instead of
            // Preview; D1 to D9 are consecutive in the Key enum, so the subtraction gives the
            // number.
            if (e.Key >= Key.D1 && e.Key <= Key.D9 && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Control)
            {
                switcher.SelectByNumber(e.Key - Key.D1 + 1, Keyboard.Modifiers == ModifierKeys.Control);
                e.Handled = true;
            }
        }

        private static bool FocusIsInList(DependencyObject? element)
        {
            // Walks up from the focused element using the visual tree for visuals and the logical
            // tree otherwise, since content elements such as text runs are not Visuals.
            for (DependencyObject? current = element; current != null;
                 current = current is Visual or System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
            {
                // The first button, grid, list, tree or combo box found makes Enter and Space
                // belong to that control.
                if (current is System.Windows.Controls.Primitives.ButtonBase or DataGrid or ListBox or TreeView or ComboBox)
                    return true;
            }
            return false;
        }

        // ---------- espacios de trabajo ----------

        private IEnumerable<System.Windows.Controls.Control> WorkspaceMenuItems(bool includeFactory)
        {
            // An empty string marks where a separator goes between factory and user names; it is
            // only inserted when there are user workspaces.
            List<string> names = (includeFactory ? FactoryWorkspaces : []).ToList();
            List<string> own = UserWorkspaces().ToList();
            if (includeFactory && own.Count > 0) names.Add(string.Empty); // separador
            names.AddRange(own);

            foreach (string name in names)
            {
                if (name == string.Empty)
                {
                    yield return new Separator();
                    continue;
                }
                // The item of the current workspace is shown checked.
                MenuItem item = new() { Header = name, IsCheckable = true, IsChecked = name == _workspace };
                item.Click += (_, _) => SwitchTo(name);
                yield return item;
            }
            // The user-only list shows a disabled hint when nothing has been saved yet.
            if (!includeFactory && own.Count == 0)
                yield return new MenuItem { Header = "(todavía no guardaste ninguno)", IsEnabled = false };

            yield return new Separator();
            MenuItem saveAs = new() { Header = "Guardar espacio actual como…" };
            saveAs.Click += (_, _) => SaveWorkspaceAs();
            yield return saveAs;

            // Reset is always offered and acts on the current workspace.
            MenuItem reset = new() { Header = $"Restablecer «{_workspace}»",
                                     ToolTip = "Vuelve este espacio a su forma original" };
            reset.Click += (_, _) => ResetWorkspace();
            yield return reset;

            // Overwrite and delete are only for user workspaces; `current` is captured when the
            // menu is built, so the click acts on the workspace shown then.
            if (!IsFactory(_workspace))
            {
                string current = _workspace;
                MenuItem saveOver = new() { Header = $"Guardar cambios en «{current}»",
                                            ToolTip = "Lo que se ve pasa a ser la forma original de este espacio" };
                saveOver.Click += (_, _) =>
                {
                    if (SaveLayoutTo(DefinitionFile(current)))
                        _vm.Logger.Info($"Espacio de trabajo actualizado: {current}");
                };
                yield return saveOver;

                MenuItem delete = new() { Header = $"Eliminar «{current}»…" };
                delete.Click += (_, _) => DeleteWorkspace(current);
                yield return delete;
            }
        }

        /// <summary>Carpeta de los espacios personalizados (junto al resto de
        /// datos de usuario: settings.json, recientes, la propia playlist).</summary>
        private static string WorkspaceFolder => Path.Combine(App.AppDataPath, "espacios");

        /// <summary>Los dos archivos de un espacio: la memoria (cómo quedó la
        /// última vez) y, solo en los PERSONALIZADOS, la definición (su forma
        /// original). Al abrir se prueba primero la memoria y, si falta o no
        /// abre, la definición. Los de FÁBRICA no tienen definición.</summary>
        private static string StateFile(string key) => Path.Combine(WorkspaceFolder, SafeName(key) + ".xml");
        /// <summary>
        /// Both files live in the workspace folder under the sanitized name. Example: "Noticiero"
        /// uses Noticiero.xml for its state and Noticiero.def.xml for its definition.
        /// </summary>
        private static string DefinitionFile(string key) => Path.Combine(WorkspaceFolder, SafeName(key) + ".def.xml");

        /// <summary>
        /// Every character invalid in a file name becomes an underscore, so "A/B" and "A_B" end up
        /// sharing the same files.
        /// </summary>
        private static string SafeName(string key) =>
            string.Concat(key.Select(c => Array.Exists(Path.GetInvalidFileNameChars(), x => x == c) ? '_' : c));

        /// <summary>
        /// Exact, case-sensitive match against the factory keys.
        /// </summary>
        private static bool IsFactory(string key) => Array.Exists(FactoryWorkspaces, n => n == key);

        /// <summary>Espacios personalizados guardados (los que tienen definición).</summary>
        private static IEnumerable<string> UserWorkspaces()
        {
            // Names are read back from the definition file names, so a name SafeName changed comes
            // back in its changed form; sorted with the default string comparison.
            if (!Directory.Exists(WorkspaceFolder)) return [];
            return Directory.GetFiles(WorkspaceFolder, "*.def.xml")
                            .Select(f => Path.GetFileName(f)[..^".def.xml".Length])
                            .OrderBy(n => n);
        }

        /// <summary>Arranca el espacio elegido (o el de fábrica «Radio» si el
        /// guardado ya no sirve). Vistas 1-4 se mapean a sus espacios.</summary>
        private void LoadStartupWorkspace()
        {
            // The older preset values map to workspaces; Vista3 becomes TV only when the stored
            // CustomLayoutBase is TV, otherwise Radio.
            AppSettings s = _vm.Settings;
            string key = s.WorkspacePreset switch
            {
                "Vista1" => WorkspaceRadio,
                "Vista2" => WorkspaceTv,
                "Vista3" => s.CustomLayoutBase == WorkspaceTv ? WorkspaceTv : WorkspaceRadio,
                "Vista4" => WorkspaceStreaming,
                _ => s.WorkspacePreset
            };
            // A user workspace whose definition file is gone falls back to Radio.
            if (!IsFactory(key) && !File.Exists(DefinitionFile(key))) key = WorkspaceRadio;
            // Nothing is on screen yet, so there is no state to save first.
            ShowWorkspace(key, saveCurrent: false);
        }

        private void ShowWorkspace(string key, bool saveCurrent = true)
        {
            // The workspace being left is saved to its own state file before anything changes.
            if (saveCurrent) SaveWorkspaceState();
            // Views are detached before the new layout takes them, since each can only have one
            // parent.
            DetachViews();

            // Primero la memoria del espacio; si falta o está dañada, su definición
            // (solo en los propios); si tampoco, la forma de fábrica.
            bool loaded = File.Exists(StateFile(key)) && TryLoadLayout(StateFile(key))
                          || !IsFactory(key) && File.Exists(DefinitionFile(key)) && TryLoadLayout(DefinitionFile(key));
            // When neither file loads, the layout is built in code from the key.
            if (!loaded) Dock.Layout = FactoryLayout(key);

            _workspace = key;
            // The key is stored in Settings and saved at the end, so the next start opens this
            // workspace.
            _vm.Settings.WorkspacePreset = key;
            (_views.GetValueOrDefault("graphics") as GraphicsHost)?.ApplyDefault();
            // Loading a layout can bring new anchorables, so the lock flags are applied to all of
            // them.
            ApplyPanelLock();
            MarkActiveWorkspace();
            _vm.SaveSettings();
        }

        private bool TryLoadLayout(string file)
        {
            try
            {
                XmlLayoutSerializer serializer = new(Dock);
                // Records whether a graphics panel has been seen already in this file.
                bool graphics = false;
                serializer.LayoutSerializationCallback += (_, e) =>
                {
                    // Un layout antiguo puede traer «graphicsStrip» junto a «graphics».
                    if (e.Model.ContentId is "graphics" or "graphicsStrip")
                    {
                        // A second graphics entry is cancelled, and either id is renamed to
                        // "graphics" so both map to the one cached view.
                        if (graphics) { e.Cancel = true; return; }
                        graphics = true;
                        e.Model.ContentId = "graphics";
                    }
                    // Known ids get the cached view and their current title, ignoring the saved
                    // title, since AUX names may have changed; unknown ids are dropped.
                    if (Panels.Any(p => p.id == e.Model.ContentId) || AuxOfPanel(e.Model.ContentId) != null)
                    {
                        e.Content = View(e.Model.ContentId);
                        e.Model.Title = TitleOf(e.Model.ContentId);
                        e.Model.ToolTip = e.Model.Title;
                    }
                    else e.Cancel = true;
                };
                serializer.Deserialize(file);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while loading is logged and turned into false, so the caller tries
                // the next source.
                _vm.Logger.Warn($"Espacio de trabajo dañado ({Path.GetFileName(file)}): se usa el de fábrica. {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Saves to the current workspace's state file; the result is ignored.
        /// </summary>
        private void SaveWorkspaceState() => SaveLayoutTo(StateFile(_workspace));

        private bool SaveLayoutTo(string file)
        {
            // Without a layout there is nothing to write and false is returned.
            if (Dock.Layout == null) return false;
            try
            {
                // Creates the workspace folder when missing; any failure is logged and reported as
                // false.
                Directory.CreateDirectory(WorkspaceFolder);
                new XmlLayoutSerializer(Dock).Serialize(file);
                return true;
            }
            catch (Exception ex)
            {
                _vm.Logger.Warn($"No se pudo guardar el espacio de trabajo «{_workspace}»: {ex.Message}");
                return false;
            }
        }

        private void ModeRadio_Click(object sender, RoutedEventArgs e) => SwitchTo(WorkspaceRadio);
        private void ModeTv_Click(object sender, RoutedEventArgs e) => SwitchTo(WorkspaceTv);
        private void ModeStreaming_Click(object sender, RoutedEventArgs e) => SwitchTo(WorkspaceStreaming);

        private void SwitchTo(string key)
        {
            // Choosing the workspace already shown does nothing, so its layout is not reloaded.
            if (key == _workspace) return;
            ShowWorkspace(key);
            _vm.Logger.Info($"Espacio de trabajo: {key}");
        }

        private void MarkActiveWorkspace()
        {
            // Only the button of the current workspace carries the "Activo" tag; the custom button
            // carries it for any user workspace and then shows that workspace's name.
            BtnModeRadio.Tag = _workspace == WorkspaceRadio ? "Activo" : null;
            BtnModeTv.Tag = _workspace == WorkspaceTv ? "Activo" : null;
            BtnModeStreaming.Tag = _workspace == WorkspaceStreaming ? "Activo" : null;
            BtnModeCustom.Tag = IsFactory(_workspace) ? null : "Activo";
            TxtModeCustom.Text = IsFactory(_workspace) ? "Mis espacios" : _workspace;
            BtnModeCustom.ToolTip = IsFactory(_workspace)
                ? "Tus espacios de trabajo guardados (Ventanas → Espacio de trabajo → Guardar)"
                : $"Espacio en uso: {_workspace}. Clic: tus espacios guardados";
            // The status bar's radio web part is shown for Radio and user workspaces, hidden for
            // TV and Streaming.
            StatusBar.ShowRadioWeb(_workspace is not (WorkspaceTv or WorkspaceStreaming));
        }

        private void MyWorkspaces_Click(object sender, RoutedEventArgs e)
        {
            // Abre bajo el propio botón.
            ContextMenu menu = new() { PlacementTarget = BtnModeCustom, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (System.Windows.Controls.Control item in WorkspaceMenuItems(includeFactory: false))
                menu.Items.Add(item);
            menu.IsOpen = true;
        }

        private void SaveWorkspaceAs()
        {
            // The name is prefilled with the current workspace when it is a user one, so saving
            // again overwrites it.
            NameDialog dlg = new("Guardar espacio de trabajo",
                "Nombre del espacio (por ejemplo «Noticiero» o «Mañana radio»):",
                IsFactory(_workspace) ? "" : _workspace) { Owner = this };
            if (dlg.ShowDialog() != true) return;

            // Surrounding spaces are trimmed; a factory name is refused, since factory workspaces
            // have no definition file.
            string name = dlg.Value.Trim();
            if (IsFactory(name))
            {
                ThemedMessageBox.Show(this, $"«{name}» es un espacio de fábrica. Elige otro nombre.",
                    "ZenvaTec", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The definition is written first, then the state; if either write fails the method
            // stops and the current workspace stays unchanged.
            if (!SaveLayoutTo(DefinitionFile(name))) return;
            if (!SaveLayoutTo(StateFile(name))) return;

            // The current layout simply becomes the new workspace; nothing is reloaded.
            _workspace = name;
            _vm.Settings.WorkspacePreset = name;
            _vm.SaveSettings();
            MarkActiveWorkspace();
            _vm.Logger.Info($"Espacio de trabajo guardado: {name}");
        }

        private void ResetWorkspace()
        {
            // Removing the state file leaves only the definition or the factory layout for the
            // reload below.
            try { File.Delete(StateFile(_workspace)); } catch { }
            ShowWorkspace(_workspace, saveCurrent: false); // sin memoria: vuelve a la definición o a la forma de fábrica
            _vm.Logger.Info($"Espacio de trabajo restablecido: {_workspace}");
        }

        private void DeleteWorkspace(string name)
        {
            // Only an explicit Yes deletes.
            if (ThemedMessageBox.Show(this, $"¿Eliminar el espacio de trabajo «{name}»?", "ZenvaTec",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Both files of the workspace are removed; an error is logged.
            try { File.Delete(DefinitionFile(name)); File.Delete(StateFile(name)); }
            catch (Exception ex) { _vm.Logger.Warn($"No se pudo eliminar el espacio «{name}»: {ex.Message}"); }
            // Deleting the workspace on screen switches to Radio without saving, which would
            // otherwise write its state file again.
            if (_workspace == name) ShowWorkspace(WorkspaceRadio, saveCurrent: false);
            else MarkActiveWorkspace();
            _vm.Logger.Info($"Espacio de trabajo eliminado: {name}");
        }

        private void ApplyPanelLock()
        {
            // The lock decides moving, floating and hiding for every panel in the layout.
            bool locked = _vm.Settings.LockPanels;
            foreach (AvalonDock.Layout.LayoutAnchorable a in LayoutPanels())
            {
                a.CanMove = !locked;
                a.CanFloat = !locked;
                a.CanHide = !locked;
                // Docking as a tabbed document is always off, locked or not.
                a.CanDockAsTabbedDocument = false;
            }
        }
    }
}
