/*
 * Shows Windows toast notifications through the toolkit builder. There are two kinds: a reminder
 * toast for a single event, which carries arguments for handling a click, and a plain two-line
 * agenda toast.
 */
using Microsoft.Toolkit.Uwp.Notifications;

namespace CalendarApp.Services;

/// <summary>Windows通知センターに表示（Action Center へ送る）通知を出す。</summary>
public class NotificationService
{
    /// <summary>予定1件のリマインダー通知。クリックで予定詳細を開く。</summary>
    public void ShowEventNotification(int eventId, string title, string timeText, string location)
    {
        // The action and eventId arguments come back to the app when the toast is activated.
        var builder = new ToastContentBuilder()
            .AddArgument("action", "openEvent")
            .AddArgument("eventId", eventId)
            .AddText(title)
            .AddText(timeText);

        if (!string.IsNullOrWhiteSpace(location))
        {
            builder.AddText("場所: " + location);
        }

        builder.Show();
    }

    /// <summary>その日の予定一覧の通知。</summary>
    public void ShowAgendaNotification(string title, string body)
    {
        // No arguments are added, so activating this toast carries no event id.
        new ToastContentBuilder()
            .AddText(title)
            .AddText(body)
            .Show();
    }
}
