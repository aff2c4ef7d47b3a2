namespace ZenvaTec.Models;

/// <summary>
/// Estado de las pestañas de playlist guardado en un perfil: qué abría cada
/// una (la lista decide DÓNDE la ves; el puesto, EN QUÉ estaba), el nombre
/// pasado a mano, y los indices de la activa y la que sonaba al salir.
/// </summary>
public class PlaylistTabsState
{
    public List<PlaylistTabState> Tabs { get; set; } = new();
    /// <summary>
    /// Active and OnAir are indexes into Tabs; the two may point at the same tab.
    /// </summary>
    public int Active { get; set; }
    public int OnAir { get; set; }
}
