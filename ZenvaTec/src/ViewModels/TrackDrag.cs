using ZenvaTec.Models;

namespace ZenvaTec.ViewModels;

/// <summary>Lo que lleva el arrastre de filas de una lista: la pestaña de origen y las filas.</summary>
public sealed class TrackDrag
{
    public PlaylistDocument? Source { get; init; }
    public IReadOnlyList<PlaylistItem> Items { get; init; } = [];
}
