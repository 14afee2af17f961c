/*
 * Code-behind for a window that only loads its XAML-defined layout.
 */
using System.Windows;

namespace CalendarApp.Views
{
    public partial class SyncConflictWindow : Window
    {
        public SyncConflictWindow()
        {
            InitializeComponent();
        }
    }
}
