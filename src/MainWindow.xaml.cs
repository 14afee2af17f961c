/*
 * Hosts the calendar view model and keeps the window's normal rectangle and maximized state in
 * SettingsService under the key "WindowPlacement". The stored placement is applied once the native
 * handle exists. Only after that do size, move and state changes start a 500 ms timer that writes
 * the current placement back. On Loaded, the view model loads its data in a fixed order. A
 * double-click on a day starts a new event for that date, and wheel notches step between months.
 * Closing saves the placement and hides the window instead of destroying it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using CalendarApp.ViewModels;
using System.Windows.Threading;
using CalendarApp.Services;
using System.Windows.Interop;
using System.Globalization;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Controls.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace CalendarApp
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private readonly SettingsService _settings;
        /// <summary>
        /// Stays false until RestorePlacement has run, so that sizing during startup cannot
        /// overwrite the stored placement.
        /// </summary>
        private bool _placementRestored;
        /// <summary>
        /// Debounce timer: every change restarts it, so a save happens only after 500 ms without
        /// further changes.
        /// </summary>
        private readonly DispatcherTimer _saveTimer;

        /// <summary>
        /// Win32 show-state values; only normal and maximized are ever stored or applied.
        /// </summary>
        private const int SwShowNormal = 1;
        private const int SwShowMinimized = 2;
        private const int SwShowMaximized = 3;

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPlacement(IntPtr hWnd, [In] ref WINDOWPLACEMENT lpwndpl);

        public MainWindow(MainViewModel viewModel, SettingsService settings)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _settings = settings;
            DataContext = viewModel;

            _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _saveTimer.Tick += (_, _) =>
            {
                _saveTimer.Stop();
                SavePlacement();
            };

            SizeChanged += (_, _) => ScheduleSave();
            LocationChanged += (_, _) => ScheduleSave();
            StateChanged += (_, _) => ScheduleSave();

            // The three loads run in order; if one throws, the rest are skipped and the error is
            // logged instead of surfacing from the async void handler.
            Loaded += async (_, _) =>
            {
                try
                {
                    await _viewModel.ApplySettingsAsync();
                    await _viewModel.LoadAsync();
                    await _viewModel.LoadFilterTagsAsync();
                }
                catch (Exception ex)
                {
                    App.Services.GetRequiredService<LogService>()
                        .Error("MainWindow initial load failed.", ex);
                }
            };
        }

        /// <summary>
        /// OnSourceInitialized runs once the window handle exists and before the window is first
        /// shown, so the restored placement is visible from the start.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            RestorePlacement();
            _placementRestored = true;
        }

        /// <summary>
        /// Returns IntPtr.Zero until the window's source has been created.
        /// </summary>
        private IntPtr Hwnd => new WindowInteropHelper(this).Handle;

        private void RestorePlacement()
        {
            try
            {
                // The settings read blocks here so that the placement is applied before the window
                // appears.
                string? blob = _settings.GetAsync(
                    SettingsKeys.WindowPlacement,
                    null).GetAwaiter().GetResult();

                if (string.IsNullOrWhiteSpace(blob))
                {
                    return;
                }

                string[] parts = blob.Split(',');
                // Local parser that is only invoked after the field count has been checked below;
                // a malformed number throws into the catch.
                int Field(int i) => int.Parse(parts[i], CultureInfo.InvariantCulture);

                if (parts.Length != 5)
                {
                    return;
                }

                // Any stored state other than maximized is applied as normal. For example,
                // "3,100,50,1300,850" opens maximized with a 1200×800 normal rectangle.
                var wp = new WINDOWPLACEMENT
                {
                    length = Marshal.SizeOf<WINDOWPLACEMENT>(),
                    showCmd = Field(0) == SwShowMaximized ? SwShowMaximized : SwShowNormal,
                    normal = new RECT { Left = Field(1), Top = Field(2), Right = Field(3), Bottom = Field(4) }
                };

                // A rectangle narrower or shorter than 300 pixels is ignored, and the startup
                // position stays.
                if (wp.normal.Right - wp.normal.Left < 300 ||
                    wp.normal.Bottom - wp.normal.Top < 300)
                {
                    return;
                }

                SetWindowPlacement(Hwnd, ref wp);
            }
            catch
            {
                // 復元できなければ起動時位置のまま
            }
        }

        private void ScheduleSave()
        {
            if (!_placementRestored)
            {
                return;
            }

            // Stop followed by Start restarts the 500 ms countdown.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        private void SavePlacement()
        {
            if (!_placementRestored || Hwnd == IntPtr.Zero)
            {
                return;
            }

            // length must hold the struct size before GetWindowPlacement fills the struct.
            var wp = new WINDOWPLACEMENT
            {
                length = Marshal.SizeOf<WINDOWPLACEMENT>()
            };

            if (!GetWindowPlacement(Hwnd, ref wp))
            {
                return;
            }

            // A minimized window is saved as normal, so the app is never restored minimized; the
            // rectangle saved is always the normal one, even while maximized.
            int show = wp.showCmd == SwShowMaximized ? SwShowMaximized : SwShowNormal;
            RECT n = wp.normal;
            string blob = string.Join(",",
                show, n.Left, n.Top, n.Right, n.Bottom);

            // The write is fire-and-forget; its result is not awaited.
            _ = _settings.SetAsync(SettingsKeys.WindowPlacement, blob);
        }

        private void DayCell_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2)
            {
                return;
            }

            // The clicked element's DataContext supplies the date passed to NewEventCommand.
            if (sender is FrameworkElement fe &&
                fe.DataContext is CalendarDayViewModel day &&
                _viewModel.NewEventCommand.CanExecute(day.Date))
            {
                _viewModel.NewEventCommand.Execute(day.Date);
            }
        }

        /// <summary>
        /// Wheel delta carried over between events, so high-resolution wheels that send small
        /// deltas still add up to whole notches.
        /// </summary>
        private int _monthWheelAccum;

        private void MonthView_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            _monthWheelAccum += e.Delta;
            // A positive total of 120 or more (wheel up) moves back one month; -120 or less moves
            // forward. Deltas of 40, 40, 40 trigger one step and leave 0. A single 240 moves one
            // month and keeps 120 for the next event.
            if (_monthWheelAccum >= 120)
            {
                _monthWheelAccum -= 120;
                if (_viewModel.PrevCommand.CanExecute(null))
                {
                    _viewModel.PrevCommand.Execute(null);
                }
            }
            else if (_monthWheelAccum <= -120)
            {
                _monthWheelAccum += 120;
                if (_viewModel.NextCommand.CanExecute(null))
                {
                    _viewModel.NextCommand.Execute(null);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// The placement is saved at once, since the pending timer tick may never fire after the
        /// window is hidden. Cancelling keeps the window instance alive for reuse.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            SavePlacement();
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }

        private struct POINT
        {
            public int X;
            public int Y;
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Field order and types follow the Win32 WINDOWPLACEMENT layout that the marshaller passes
        /// to user32.
        /// </summary>
        private struct WINDOWPLACEMENT
        {
            public int length;
            public int flags;
            public int showCmd;
            public POINT min;
            public POINT max;
            public RECT normal;
        }
    }
}
