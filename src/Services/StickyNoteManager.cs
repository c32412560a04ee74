using System.Collections.Generic;
using System.Threading.Tasks;
using DesktopSmartCalendar.Domain.Entities;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class StickyNoteManager : IStickyNoteManager
{
    public StickyNoteManager() { }

    public int ActiveNoteCount => throw new NotImplementedException();
    public event System.EventHandler<int>? ActiveNoteCountChanged;
    public Task RestoreAllNotesAsync() => throw new NotImplementedException();
    public Task<StickyNote> CreateNewNoteAsync(string? initialTitle = null, string? initialContent = null) => throw new NotImplementedException();
    public IReadOnlyList<SnapRect> GetOtherNoteBounds(string excludeNoteId) => throw new NotImplementedException();
    public void BringAllToFront() => throw new NotImplementedException();
    public Task FlushAndCloseAllAsync() => throw new NotImplementedException();
}
