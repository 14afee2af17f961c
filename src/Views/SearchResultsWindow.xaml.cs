/*
 * Window code-behind that loads its markup and closes itself when Close_Click fires.
 */
using System.Windows;

namespace CalendarApp.Views;

public partial class SearchResultsWindow : Window
{
    public SearchResultsWindow() => InitializeComponent();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
