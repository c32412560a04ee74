/*
 * Holds the stored state of one floating note window: position, size, opacity, roll-up state,
 * monitor and stacking order, plus soft-delete and sync fields. A new note starts at 120,120 with
 * a 260×240 size and a DpiScale of 1.
 */
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Domain.Entities;

/// <summary>
/// PC 전용 플로팅 메모.
/// </summary>
public sealed class StickyNote
{
    /// <summary>
    /// Each new note gets a fresh GUID in hyphenated "D" form.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string ColorHex { get; set; } = "#FFF59D"; // 연한 노랑
    public double Opacity { get; set; } = 0.95;
    public double PosX { get; set; } = 120d;
    public double PosY { get; set; } = 120d;
    public double Width { get; set; } = 260d;
    public double Height { get; set; } = 240d;
    public double DpiScale { get; set; } = 1d;

    /// <summary>
    /// Defaults to false, so a new note is not pinned.
    /// </summary>
    public bool IsPinned { get; set; }

    /// <summary>
    /// 노트가 접힌(롤업) 상태인지 여부. 기본 false.
    /// </summary>
    public bool IsRolledUp { get; set; }

    /// <summary>
    /// 노트가 놓였던 모니터의 장치 이름(예: \\.\DISPLAY2).
    /// null 또는 공백이면 기본 모니터.
    /// </summary>
    public string? MonitorDeviceName { get; set; }

    /// <summary>
    /// 노트 창의 겹침 순서. 0은 미설정.
    /// </summary>
    public int ZIndex { get; set; }

    public bool IsDeleted { get; set; }

    public DateTime? DeletedAt { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// With no initializer this is the enum's zero value, unlike CalendarItem, which starts at
    /// PendingUpload.
    /// </summary>
    public SyncStatus SyncStatus { get; set; }

    public string? ExternalId { get; set; }
    public string? ExternalEtag { get; set; }
    public DateTime? LastSyncedAt { get; set; }
}
