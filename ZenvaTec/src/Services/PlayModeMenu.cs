using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using ZenvaTec.Models;
using ZenvaTec.ViewModels;

namespace ZenvaTec.Services;

/// <summary>
/// El menú de modos, con su tecla a la derecha de cada uno: el atajo se muestra en los menús,
/// no solo en la leyenda de la ventana.
/// </summary>
public static class PlayModeMenu
{
    /// <summary>Repuebla el menú con el estado de ahora.</summary>
    public static void Fill(ItemsControl menu, MainViewModel vm)
    {
        // IsChecked is a snapshot of vm.PlayMode. The menu shows a later change only after Fill
        // runs again.
        menu.Items.Clear();
        foreach (PlayMode mode in PlayModes.All)
        {
            var item = new MenuItem
            {
                Header = PlayModes.Label(mode),
                InputGestureText = PlayModes.Key(mode),
                ToolTip = PlayModes.Hint(mode),
                IsCheckable = true,
                IsChecked = vm.PlayMode == mode,
                Icon = new TextBlock { Text = PlayModes.Icon(mode), FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets") }
            };
            // The id is "Mode" plus the enum name, so renaming a mode changes its automation id.
            AutomationProperties.SetAutomationId(item, "Mode" + mode);
            // Each foreach iteration has its own mode, so every item sets its own mode.
            item.Click += (_, _) => vm.PlayMode = mode;
            menu.Items.Add(item);
        }
    }
}
