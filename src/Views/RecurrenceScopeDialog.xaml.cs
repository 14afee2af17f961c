/*
 * Records which scope the user picks for editing a recurring event. Each button sets Result and
 * then closes the window. Result starts as Cancel, so closing without a button also reads as
 * cancel.
 */
using System.Windows;
using CalendarApp.Services;

namespace CalendarApp.Views;

public partial class RecurrenceScopeDialog : Window
{
    public EditScope Result { get; private set; } = EditScope.Cancel;

    public RecurrenceScopeDialog()
    {
        InitializeComponent();
    }

    private void ThisOccurrence_Click(object sender, RoutedEventArgs e)
    {
        Result = EditScope.ThisOccurrence;
        Close();
    }

    private void Series_Click(object sender, RoutedEventArgs e)
    {
        Result = EditScope.Series;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = EditScope.Cancel;
        Close();
    }
}
