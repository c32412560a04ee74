/*
 * One calendar entry as it is stored. Dates and times are kept as strings, not typed values, so
 * whoever reads them must parse them, and an unparsable StartDate or EndDate makes the week layout
 * skip the item. Every new instance gets a fresh GUID Id, today's local date as StartDate, and UTC
 * creation and update times.
 */
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Domain.Entities;

/// <summary>
/// 캘린더에 표시되는 항목(이벤트 또는 단순 일자 표시).
/// </summary>
public sealed class CalendarItem
{
    /// <summary>UUID 문자열.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");

    /// <summary>제목.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>상세 설명.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>기준 일자(DB 저장 형식 yyyy-MM-dd).</summary>
    public string StartDate { get; set; } = DateOnly.FromDateTime(DateTime.Today).ToString("yyyy-MM-dd");

    /// <summary>
    /// Defaults to all-day, so StartTime and EndTime stay unused until this is set to false.
    /// </summary>
    public bool IsAllDay { get; set; } = true;

    /// <summary>
    /// With no initializer this takes the enum's zero value; only Schedule items can become
    /// multi-day bars.
    /// </summary>
    public CalendarItemType ItemType { get; set; }

    /// <summary>HEX 컬러(#RRGGBB).</summary>
    public string ColorHex { get; set; } = "#4A90E2";

    /// <summary>다중 기간 일정의 마지막 날짜 (Schedule 타입 전용). null이면 단일 일정. yyyy-MM-dd</summary>
    public string? EndDate { get; set; }

    /// <summary>시작 시간 (IsAllDay == false 시 사용). HH:mm (24시간제)</summary>
    public string? StartTime { get; set; }

    /// <summary>종료 시간 (IsAllDay == false 시 사용). HH:mm (24시간제)</summary>
    public string? EndTime { get; set; }

    /// <summary>완료 여부.</summary>
    public bool IsCompleted { get; set; }

    /// <summary>
    /// Nullable, so an item that is not completed can carry no completion time.
    /// </summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>같은 날 셀 안에서 표시 순서. 오름차순 = 위 → 아래.</summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// A new item starts as PendingUpload, while StickyNote takes its enum's default value instead.
    /// </summary>
    public SyncStatus SyncStatus { get; set; } = SyncStatus.PendingUpload;

    /// <summary>소프트 삭제(휴지통) 여부. 기본 false.</summary>
    public bool IsDeleted { get; set; }

    /// <summary>삭제 시각. IsDeleted=true일 때만 설정된다.</summary>
    public DateTime? DeletedAt { get; set; }

    /// <summary>생성 시각(UTC).</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>수정 시각(UTC).</summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>외부 동기화 ID.</summary>
    public string? ExternalId { get; set; }

    /// <summary>외부 동기화 ETag.</summary>
    public string? ExternalEtag { get; set; }

    /// <summary>마지막 동기화 시각.</summary>
    public DateTime? LastSyncedAt { get; set; }
}
