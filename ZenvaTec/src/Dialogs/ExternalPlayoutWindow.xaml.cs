using System.Windows;
using System.Windows.Input;
using ZenvaTec.Engine;

namespace ZenvaTec.Dialogs;

/// <summary>
/// External program screen. It shows the same program the Program screen
/// shows, from the engine's full-size program output; pressing Escape
/// closes the window, and closing it detaches the output.
/// </summary>
public partial class ExternalPlayoutWindow : Window
{
    public ExternalPlayoutWindow(MixEngine engine)
    {
        InitializeComponent();

        ProgramView.FrameSource = engine.Video.ProgramOutputFull;
        // Clearing the source on close detaches the view from the engine's program output.
        Closed += (_, _) => ProgramView.FrameSource = null;

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Handled stops Escape from routing on to the window's children.
                e.Handled = true;
                Close();
            }
        };
    }
}
