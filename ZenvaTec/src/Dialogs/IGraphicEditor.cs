namespace ZenvaTec.Dialogs;

/// <summary>
/// A dialog that edits a graphic and may put it on the air right away.
/// <see cref="GoLive"/> tells whether the user asked for that when the dialog closed.
/// </summary>
public interface IGraphicEditor
{
    /// <summary>
    /// Meaningful only once the dialog has closed.
    /// </summary>
    bool GoLive { get; }
}
