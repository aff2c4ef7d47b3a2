using ZenvaTec.Models;

namespace ZenvaTec.ViewModels;

public partial class MainViewModel
{
    /// <summary>Tras cambiar el tema o la densidad: todas las vinculaciones vuelven a leer.</summary>
    public void RefreshAllBindings() => OnPropertyChanged(string.Empty);

    /// <summary>
    /// What the shuffle may pick: rows not marked to skip, and only plain files, as
    /// PlaylistService.Shuffle leaves special rows, live inputs and blocks where they are.
    /// </summary>
    private bool IsShuffleCandidate(PlaylistItem item)
        => !item.IsSkipped && item.EntryKind == PlaylistEntryKind.File;

    /// <summary>La carpeta de datos del usuario.</summary>
    private static string UserDataPath => App.AppDataPath;
}
