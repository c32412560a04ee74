/*
 * Contract for storing sticky notes: create, fetch, full update, a narrower placement update, soft
 * delete and a count of active notes.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DesktopSmartCalendar.Domain.Entities;

namespace DesktopSmartCalendar.Data.Repositories;

public interface IStickyNoteRepository
{
    Task<StickyNote> CreateAsync(StickyNote note, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle an id with no note; includeDeleted also lets
    /// soft-deleted notes be returned.
    /// </summary>
    Task<StickyNote?> GetByIdAsync(string id, bool includeDeleted = false, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StickyNote>> GetAllActiveAsync(CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(StickyNote note, CancellationToken cancellationToken = default);
    /// <summary>
    /// Writes only geometry and window state, so moving or resizing a note does not require
    /// rewriting its content.
    /// </summary>
    Task<bool> UpdatePlacementAsync(string id, double posX, double posY, double width, double height, bool isPinned, bool isRolledUp, string? monitorDeviceName, double dpiScale, int zIndex, CancellationToken cancellationToken = default);
    /// <summary>
    /// Marks the note deleted rather than removing it, so GetByIdAsync with includeDeleted can
    /// still return it.
    /// </summary>
    Task<bool> SoftDeleteAsync(string id, CancellationToken cancellationToken = default);
    Task<int> CountActiveAsync(CancellationToken cancellationToken = default);
}
