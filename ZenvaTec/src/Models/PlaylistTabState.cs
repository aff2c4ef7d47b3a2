namespace ZenvaTec.Models;

public class PlaylistTabState
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public string DefaultName { get; set; } = "";
    /// <summary>
    /// Null when the tab was never renamed by hand; DefaultName is the fallback.
    /// </summary>
    public string? CustomName { get; set; }

    /// <summary>
    /// Lista real cuya cola todavía no hubo quien la guarde (el foco se fue):
    /// respaldo (<see cref="Backup"/>) o, sin respaldo, la lista que pisó.
    /// El arranque la devuelve a esa playlist sin tocar nunca la lista buena.
    /// </summary>
    public bool Dirty { get; set; }

    /// <summary>
    /// While Dirty is set, an empty Backup means restore goes to the list that was overwritten.
    /// </summary>
    public string Backup { get; set; } = "";
}
