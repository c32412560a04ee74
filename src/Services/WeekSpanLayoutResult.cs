using DesktopSmartCalendar.Domain.Entities;

namespace DesktopSmartCalendar.Services;

/// <summary>
/// 한 주(7칸) 안에서 multi-day Schedule 이 차지하는 색 막대 1개.
/// 표시 영역은 그 주 안에서 [StartColumn, StartColumn + ColumnSpan) 컬럼 범위.
/// 주 경계를 가로지르는 일정은 StartDate/EndDate 로 그대로 두되, ContinuesFromPrevWeek /
/// ContinuesToNextWeek 으로 화살표 표시 여부를 결정한다.
/// </summary>
public sealed record WeekSpanBarSegment(
    CalendarItem Item,
    DateOnly StartDate,
    DateOnly EndDate,
    int StartColumn,
    int ColumnSpan,
    int LaneIndex,
    bool ContinuesFromPrevWeek,
    bool ContinuesToNextWeek);

/// <summary>
/// 주간 그리드({Mon~Sun}, 7칸)에서 multi-day Schedule 들을 레인 단위로 묶은 결과.
/// VisibleSegments: 표시 가능한 lane(0~maxVisibleLanes-1)에 포함된 세그먼트만
///                  (막대 렌더링 대상).
/// OverflowCountByColumn: maxVisibleLanes 초과로 표시되지 않은 세그먼트가 걸치는
///                        컬럼별 카운트 — 셀 안 “+N 더” 표시에 사용.
/// VisibleLaneCount: 위 visible 세그먼트가 사용하는 실제 최대 레인 수.
/// </summary>
public sealed record WeekSpanLayoutResult(
    IReadOnlyList<WeekSpanBarSegment> VisibleSegments,
    IReadOnlyList<WeekSpanBarSegment> AllSegments,
    int VisibleLaneCount,
    int[] OverflowCountByColumn);
