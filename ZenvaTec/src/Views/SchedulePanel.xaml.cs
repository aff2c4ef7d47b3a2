/*
 * Schedule panel that hands each button to the schedule controller found for this control; edit
 * and delete pass the list's selected event, which is null when nothing, or an item that is not a
 * ScheduledEvent, is selected.
 */
using System.Windows;
using System.Windows.Controls;
using ZenvaTec.Controllers;
using ZenvaTec.Models;

namespace ZenvaTec.Views;

/// <summary>The programming: every scheduled event.</summary>
public partial class SchedulePanel : UserControl
{
    public SchedulePanel()
    {
        InitializeComponent();
    }

    private ScheduleController Do => ScheduleController.For(this);
    private ScheduledEvent? Selected => Events.SelectedItem as ScheduledEvent;

    private void New_Click(object sender, RoutedEventArgs e) => Do.New();
    private void Edit_Click(object sender, RoutedEventArgs e) => Do.Edit(Selected);
    private void Delete_Click(object sender, RoutedEventArgs e) => Do.Delete(Selected);

    private void Series_Click(object sender, RoutedEventArgs e) => Do.ScheduleSeries();
}
