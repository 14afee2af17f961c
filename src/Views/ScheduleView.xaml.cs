using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CalendarApp.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CalendarApp.Views;

public partial class ScheduleView : UserControl
{
    // Dragging the body of a timed event moves it; dragging near its bottom edge resizes it.
    // Positions and heights snap to 15-minute steps.
    private const double SnapMinutes = 15;
    /// <summary>
    /// One snap step in pixels; with a 60px hour this is 15px, so every drag moves in quarter-hour
    /// increments.
    /// </summary>
    private static double SnapPx => SnapMinutes / 60.0 * DayViewLayout.HourHeight;
    private static double DayHeight => DayViewLayout.HourHeight * DayViewLayout.TotalHours;

    private TimedEventViewModel? _dragVm;
    private Button? _dragButton;
    private FrameworkElement? _dragColumn;
    private double _grabOffsetY, _origTop, _origHeight;
    private bool _resizing, _dragging, _applyingDrag;

    public ScheduleView() => InitializeComponent();

    // Double-clicking an empty area of a day column creates a new event there.
    private void DayColumn_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2) return;
        if (sender is FrameworkElement fe
            && fe.DataContext is DayColumnViewModel column
            && this.DataContext is MainViewModel vm)
        {
            // Double-click creation snaps to the nearest half hour, not the 15-minute drag step.
            // At a 60px hour, a click at y=95 gives 95 minutes, which rounds to 90.
            var minutes = Math.Round(e.GetPosition(fe).Y / DayViewLayout.HourHeight * 60.0 / 30.0) * 30.0;
            // Clamping to 1410 minutes (23:30) keeps a new event starting inside the clicked day,
            // even below the last slot.
            minutes = Math.Max(0, Math.Min(1410, minutes));
            var start = column.Date.AddMinutes(minutes);
            if (vm.NewEventCommand.CanExecute(start))
                vm.NewEventCommand.Execute(start);
        }
    }

    private void TimedEvent_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // While a save is awaiting, every press on an event is swallowed so that a second drag
        // cannot start on stale data.
        if (_applyingDrag) { e.Handled = true; return; }
        if (sender is not Button btn || btn.DataContext is not TimedEventViewModel vm) return;
        // Recurring occurrences are generated, not single rows; dragging isn't supported for them.
        if (vm.Event.RecurrenceType != CalendarApp.Models.RecurrenceType.None) return;
        if (this.DataContext is MainViewModel host && !host.CanModifyEvent(vm.Event)) return;
        if (FindColumn(btn) is not { } col) return;

        _dragVm = vm;
        _dragButton = btn;
        _dragColumn = col;
        _origTop = vm.Margin.Top;
        // ActualHeight is 0 before the first layout pass, so the view-model height is used
        // instead.
        _origHeight = btn.ActualHeight > 0 ? btn.ActualHeight : vm.Height;
        var posInCol = e.GetPosition(col);
        _grabOffsetY = posInCol.Y - _origTop;
        // Bottom edge of the block resizes; anywhere else drags.
        _resizing = (posInCol.Y - _origTop) >= _origHeight - 8;
        _dragging = false;
    }

    private void TimedEvent_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragVm is null || _dragButton is null || _dragColumn is null) return;
        if (e.LeftButton != MouseButtonState.Pressed) return;

        var y = e.GetPosition(_dragColumn).Y;
        if (!_dragging)
        {
            // How far the press has moved from where we grabbed the block; small values are treated as a plain click.
            if (Math.Abs(y - (_origTop + _grabOffsetY)) < 4) return;
            _dragging = true;
            _dragButton.CaptureMouse();
        }

        if (_resizing)
        {
            // Resize from the bottom edge; width/position stay untouched.
            var height = Math.Max(SnapPx, Math.Min(DayHeight - _origTop, Snap(y - _origTop)));
            _dragButton.Height = height;
        }
        else
        {
            // Move the block vertically inside its column via RenderTransform.
            var top = Math.Max(0, Math.Min(DayHeight - _origHeight, Snap(y - _grabOffsetY)));
            // The visual move uses a transform only. The margin stays untouched until the release
            // is applied and the view model changes.
            _dragButton.RenderTransform = new TranslateTransform(0, top - _origTop);
        }
        e.Handled = true;
    }

    private async void TimedEvent_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        var vm = _dragVm;
        var btn = _dragButton;
        var dragging = _dragging;
        var resizing = _resizing;
        // Fields are copied and cleared before any await, so later mouse events never see a
        // half-finished drag.
        ResetDrag();
        // A press that never crossed the drag threshold falls through as an ordinary click.
        if (btn is null || !dragging) return;
        // Releasing capture raises LostMouseCapture. ResetDrag has already run, so that handler
        // does nothing.
        btn.ReleaseMouseCapture();
        e.Handled = true;
        if (vm is null || this.DataContext is not MainViewModel host)
        {
            ResetVisual(btn);
            return;
        }

        var sourceEvent = vm.Event;
        var duration = sourceEvent.EndTime - sourceEvent.StartTime;
        DateTime newStart, newEnd;

        if (resizing)
        {
            // New duration follows the resized height.
            var h = double.IsNaN(btn.Height) ? _origHeight : btn.Height;
            var minutes = Math.Round(h / DayViewLayout.HourHeight * 60.0);
            newStart = sourceEvent.StartTime;
            newEnd = newStart.AddMinutes(Math.Max(SnapMinutes, minutes));
        }
        else
        {
            // Offset applied during the drag, committed only on release.
            var yOff = (btn.RenderTransform as TranslateTransform)?.Y ?? 0.0;
            var minutes = Math.Round((_origTop + yOff) / DayViewLayout.HourHeight * 60.0);
            // The new start keeps the original date, and the start is never earlier than midnight.
            // The duration is preserved.
            newStart = sourceEvent.StartTime.Date.AddMinutes(Math.Max(0, minutes));
            newEnd = newStart + duration;
        }

        // The override is cleared before saving so the block is redrawn from view-model bindings
        // when the change lands.
        ResetVisual(btn);
        _applyingDrag = true;
        try
        {
            try { await host.ApplyDragAsync(sourceEvent, newStart, newEnd); }
            catch (Exception ex)
            {
                // Log and show detail.
                App.Services.GetRequiredService<Services.LogService>().Error("Drag apply failed.", ex);
                MessageBox.Show(Window.GetWindow(this), "時刻の変更に失敗しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally { _applyingDrag = false; }
    }

    private void TimedEvent_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture lost mid-drag: cancel and clear the visual.
        var btn = _dragButton;
        var dragging = _dragging;
        ResetDrag();
        if (dragging && btn is not null) ResetVisual(btn);
    }

    private static void ResetVisual(Button btn)
    {
        btn.RenderTransform = Transform.Identity;
        // Clearing the local Height lets the bound layout take over again.
        btn.ClearValue(FrameworkElement.HeightProperty); // remove resize override so Margin/MinHeight layout wins
    }

    private void ResetDrag() { _dragVm = null; _dragButton = null; _dragColumn = null; _dragging = false; _resizing = false; }

    private static double Snap(double px) => Math.Round(px / SnapPx) * SnapPx;

    // Walks up the visual tree to the element bound to the day column.
    private static FrameworkElement? FindColumn(DependencyObject start)
    {
        for (var cur = start; cur is not null; cur = VisualTreeHelper.GetParent(cur))
            if (cur is FrameworkElement fe && fe.DataContext is DayColumnViewModel) return fe;
        return null;
    }
}
