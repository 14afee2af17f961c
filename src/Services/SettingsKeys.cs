/*
 * Central set of setting names, each a string constant whose value is spelled exactly like its
 * identifier, so code can refer to a setting through one shared name instead of repeating the
 * literal.
 */
namespace CalendarApp.Services
{
    /// <summary>
    /// Because these fields are const, their values are copied into every referencing assembly at
    /// build time, so changing a value needs those callers rebuilt.
    /// </summary>
    public static class SettingsKeys
    {
        public const string TimeFormat24h = "TimeFormat24h";
        public const string WeekStart = "WeekStart";
        public const string MonthScrollUnit = "MonthScrollUnit";
        public const string DefaultReminderMinutes = "DefaultReminderMinutes";
        public const string DefaultView = "DefaultView";
        public const string StartMinimized = "StartMinimized";
        public const string NotificationStyle = "NotificationStyle";
        public const string NotificationSound = "NotificationSound";
        public const string Theme = "Theme";
        public const string AgendaEnabled = "AgendaEnabled";
        public const string AgendaTime = "AgendaTime";
        public const string AgendaLastSent = "AgendaLastSent";
        /// <summary>
        /// Keys from here through SyncRole share the Sync prefix, setting them apart from the
        /// display, notification and agenda keys above.
        /// </summary>
        public const string SyncBaseUrl = "SyncBaseUrl";
        public const string SyncToken = "SyncToken";
        public const string SyncUserId = "SyncUserId";
        public const string SyncEmail = "SyncEmail";
    public const string SyncUsername = "SyncUsername";
        public const string SyncCalendarId = "SyncCalendarId";
        public const string SyncCursor = "SyncCursor";
        public const string SyncIsAdmin = "SyncIsAdmin";
        public const string SyncRole = "SyncRole";
        public const string SharedMembers = "SharedMembers";
        public const string ShowAllOwners = "ShowAllOwners";
        public const string OwnerFilter = "OwnerFilter";
        public const string ShowHidden = "ShowHidden";
        public const string WindowPlacement = "WindowPlacement";
    }
}
