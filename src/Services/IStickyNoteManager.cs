/*
 * Tracks open sticky notes: it restores them, creates new ones, gives the bounds of other notes
 * for snapping, and flushes and closes them all.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DesktopSmartCalendar.Domain.Entities;

namespace DesktopSmartCalendar.Services;

public interface IStickyNoteManager
{
    int ActiveNoteCount { get; }

    event System.EventHandler<int>? ActiveNoteCountChanged;

    Task RestoreAllNotesAsync();
    Task<StickyNote> CreateNewNoteAsync(string? initialTitle = null, string? initialContent = null);
    /// <summary>
    /// Leaves out the given note, so a note being moved does not snap to itself.
    /// </summary>
    IReadOnlyList<SnapRect> GetOtherNoteBounds(string excludeNoteId);
    void BringAllToFront();
    Task FlushAndCloseAllAsync();
}
