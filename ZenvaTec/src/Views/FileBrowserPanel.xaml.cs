using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Controllers;
using ZenvaTec.Helpers;
using ZenvaTec.Models;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Views;

/// <summary>
/// Explorador de carpetas completo: arranca en las unidades y se expande bajo demanda (la carpeta
/// dummy del origen es el truco estándar de WPF). Doble clic AGREGA el archivo al final de la
/// playlist; también se puede arrastrar a la lista. Solo muestra lo que Zenvatec puede reproducir.
/// </summary>
public partial class FileBrowserPanel : UserControl
{
    private FileBrowserNode? _selected;
    private FileBrowserNode? _dragNode;
    private Point _dragStart;

    public FileBrowserPanel()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Loaded fires again when the panel is re-hosted; loading only when the tree is empty
            // keeps the folders already expanded.
            if (Tree.Items.Count == 0)
                LoadRoots();
        };
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    private void LoadRoots()
    {
        Tree.Items.Clear();
        // Drives that are not ready, such as a removable one without media, are skipped.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            Tree.Items.Add(DirectoryNode(drive.RootDirectory.FullName, drive.Name));
    }

    /// <summary>
    /// Drives need a label because "C:\" trimmed to "C:" has no file name. The "..." child gives
    /// the item an expander before the folder is read.
    /// </summary>
    private static FileBrowserNode DirectoryNode(string path, string? label = null) => new()
    {
        Name = label ?? Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)),
        FullPath = path,
        IsDirectory = true,
        Children = { new FileBrowserNode { Name = "...", IsDummy = true } }
    };

    private void TreeItem_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles, so OriginalSource is the item actually opened. Only a node still
        // holding just its placeholder is read; later expansions reuse the children already
        // loaded.
        if (e.OriginalSource is not TreeViewItem { DataContext: FileBrowserNode node }
            || !node.IsDirectory
            || node.Children.Count != 1
            || !node.Children[0].IsDummy)
            return;

        node.Children.Clear();
        // If reading fails partway, children already added stay. The placeholder is gone, so the
        // folder is not read again until Actualizar rebuilds the tree.
        try
        {
            // Folders come first, then supported media files, each sorted by name.
            foreach (var dir in Directory.GetDirectories(node.FullPath).OrderBy(Path.GetFileName))
                node.Children.Add(DirectoryNode(dir));
            foreach (var file in Directory.GetFiles(node.FullPath)
                         .Where(MediaTypeDetector.IsSupportedMedia)
                         .OrderBy(Path.GetFileName))
                node.Children.Add(new FileBrowserNode { Name = Path.GetFileName(file), FullPath = file });
        }
        catch (Exception ex)
        {
            // Sin acceso (carpeta protegida del sistema): se deja vacía, el log de diagnóstico queda.
            Vm?.Logger.Debug($"Explorador: no se pudo abrir {node.FullPath}: {ex.Message}");
        }
    }

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        => _selected = e.NewValue as FileBrowserNode;

    private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on the selected item itself counts; scroll bar, empty space or another
        // item's expander is ignored.
        if (e is not null
            && (e.OriginalSource is not DependencyObject source
                || !ReferenceEquals(VisualTree.FindAncestor<TreeViewItem>(source)?.DataContext, _selected)))
            return;
        // Folders are ignored here; a double-click on one only toggles its expansion.
        if (_selected is { IsDirectory: false } node && Vm is { } vm)
        {
            // Agrega al final de la playlist activa.
            vm.Lists.Active.Service.AddFiles([node.FullPath]);
            vm.Logger.Info($"Agregado al final de la playlist: {Path.GetFileName(node.FullPath)}");
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadRoots();

    // El clic derecho selecciona el ítem bajo el puntero ANTES de que el menú contextual se abra,
    // para que Reproducir/Agregar operen sobre el mismo elemento que el usuario ve resaltado.
    private void Tree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source
            && VisualTree.FindAncestor<TreeViewItem>(source) is { } tvItem)
            tvItem.IsSelected = true;
    }

    private void TreeMenu_Opened(object sender, RoutedEventArgs e)
    {
        // The placeholder is not a directory, so IsDummy must be checked as well.
        bool fileSelected = _selected is { IsDirectory: false, IsDummy: false };
        MenuCue.IsEnabled = fileSelected;
        MenuAdd.IsEnabled = fileSelected;
    }

    private void Cue_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is { IsDirectory: false } node)
            CueController.For(this).Listen(node.FullPath);
    }

    /// <summary>
    /// With null event args the double-click handler skips the check of what was clicked.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e) => Tree_MouseDoubleClick(sender, null!);

    // Arrastre desde el árbol hacia la lista.
    // Solo se inicia si el puntero SE MUEVE con el botón apretado: un clic simple o uno derecho no
    // deben cargar nada en el DataObject.
    private void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared on every press so a node left from an earlier press cannot start a drag.
        _dragNode = null;
        _dragStart = e.GetPosition(Tree);
        if (e.OriginalSource is not DependencyObject source)
            return;
        // El arrastre arranca desde un ítem, no desde la barra de desplazamiento.
        if (VisualTree.FindAncestor<System.Windows.Controls.Primitives.ScrollBar>(source) is not null)
            return;
        if (VisualTree.FindAncestor<TreeViewItem>(source)?.DataContext is FileBrowserNode node
            && !node.IsDummy)
            _dragNode = node;
    }

    private void Tree_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _dragNode is null)
            return;
        var delta = e.GetPosition(Tree) - _dragStart;
        // While the move stays under the system drag distance on both axes, it still counts as a
        // click.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        string path = _dragNode.FullPath;
        // Cleared before DoDragDrop, which blocks until the drop ends, so one press starts at most
        // one drag.
        _dragNode = null;
        // Checked again because the file or folder may have gone since it was listed.
        if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
            return;
        // FileDrop with a string array has the same shape as a drop from Explorer; Copy leaves the
        // source in place.
        var data = new DataObject(DataFormats.FileDrop, new[] { path });
        DragDrop.DoDragDrop(Tree, data, DragDropEffects.Copy);
    }
}
