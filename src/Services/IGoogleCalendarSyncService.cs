/*
 * Syncs local items with Google Calendar around a focus month, exposes the last sync time and
 * whether a sync is running, and raises SyncCompleted with each result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DesktopSmartCalendar.Services;

public interface IGoogleCalendarSyncService
{
    System.DateTimeOffset? LastSyncedAtUtc { get; }
    bool IsSyncing { get; }

    event System.EventHandler<GoogleCalendarSyncResult>? SyncCompleted;

    /// <summary>
    /// The two-way sync flag is read and set through async calls; GetLastSyncedAtUtcAsync is the
    /// async counterpart of LastSyncedAtUtc.
    /// </summary>
    Task<bool> GetBidirectionalEnabledAsync(CancellationToken cancellationToken = default);
    Task SetBidirectionalEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
    Task<System.DateTimeOffset?> GetLastSyncedAtUtcAsync(CancellationToken cancellationToken = default);
    Task<GoogleCalendarSyncResult> SyncAsync(System.DateOnly focusMonth, CancellationToken cancellationToken = default);
}
