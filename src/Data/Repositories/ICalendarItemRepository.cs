/*
 * Contract for storing calendar items: create, read by id or by ISO date strings, update, soft
 * delete and restore, mark to-dos done, and a sync path that lists pending items, finds or upserts
 * items by external id and records each sync result.
 */
using DesktopSmartCalendar.Domain.Entities;

namespace DesktopSmartCalendar.Data.Repositories;

public interface ICalendarItemRepository
{
    Task<CalendarItem> CreateAsync(CalendarItem item, CancellationToken cancellationToken = default);
    /// <summary>
    /// includeDeleted defaults to false, so callers opt in explicitly to reach soft-deleted items.
    /// </summary>
    Task<CalendarItem?> GetByIdAsync(string id, bool includeDeleted = false, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CalendarItem>> GetByDateAsync(string dateIso, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both bounds are passed as strings in the same ISO form as GetByDateAsync's dateIso.
    /// </summary>
    Task<IReadOnlyList<CalendarItem>> GetByDateRangeAsync(string startDateIso, string endDateIso, CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(CalendarItem item, CancellationToken cancellationToken = default);
    Task<bool> SetTodoCompletedAsync(string id, bool isCompleted, CancellationToken cancellationToken = default);
    Task<bool> SoftDeleteAsync(string id, CancellationToken cancellationToken = default);
    Task<bool> RestoreAsync(string id, CancellationToken cancellationToken = default);
    Task<int> CountActiveAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CalendarItem>> GetPendingSyncItemsAsync(CancellationToken cancellationToken = default);
    Task<CalendarItem?> GetByExternalIdAsync(string externalId, CancellationToken cancellationToken = default);
    Task UpsertFromExternalAsync(CalendarItem item, CancellationToken cancellationToken = default);
    /// <summary>
    /// externalId and externalEtag are nullable, so a sync can be recorded without them; the sync
    /// time is supplied by the caller in UTC.
    /// </summary>
    Task<bool> MarkSyncedAsync(string id, string? externalId, string? externalEtag, DateTime syncedAtUtc, CancellationToken cancellationToken = default);
    Task<bool> MarkDeletedSyncedAsync(string id, DateTime syncedAtUtc, CancellationToken cancellationToken = default);
}
