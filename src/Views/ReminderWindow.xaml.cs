/*
 * A window with no behaviour beyond loading its XAML layout.
 */
using System.Windows;

namespace CalendarApp.Views;

public partial class ReminderWindow : Window
{
    public ReminderWindow()
    {
        InitializeComponent();
    }
}
