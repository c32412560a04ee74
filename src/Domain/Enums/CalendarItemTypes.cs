/*
 * Kinds of calendar items and their sync state with Google Calendar.
 */
namespace DesktopSmartCalendar.Domain.Enums;

public enum CalendarItemType
{
    Schedule,
    Memo,
    Todo,
    ImportantMemo
}

public enum SyncStatus
{
    LocalOnly,
    PendingUpload,
    Synced,
    PendingDelete,
    Conflict
}
