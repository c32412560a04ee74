/*
 * Lays out one Monday-to-Sunday week of multi-day schedule bars. Each item is first checked with
 * IsMultiDaySchedule and clipped to the seven columns. The pieces are then sorted and placed
 * first-fit into lanes, and lanes at or past the visible limit are counted per column instead of
 * drawn. The class keeps no state, so every call builds its result only from its arguments.
 */
using System.Globalization;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Services;

/// <summary>
/// 한 주(7칸) 안에서 multi-day 일정 막대의 수평/수직 위치를 계산한다.
/// 표시 영역(WeekGridLayout 내부 슬롯) 만 다룬다 — 캔버스 좌표 변환은 호출자가 함.
/// </summary>
/// <remarks>
/// 알고리즘:
///   1) 같은 주에 걸치는 multi-day 아이템만 필터 (Schedule && EndDate &gt; StartDate).
///   2) 정렬 — 시작일 ↑, 동일 시작일에서는 길이 ↓, 그 외 SortOrder / Title.
///   3) Greedy Interval Partitioning — 각 레인의 마지막 끝 컬럼보다 새 세그먼트의 시작
///      컬럼이 큰 첫 레인에 배치. 없으면 새 레인 추가.
///   4) 표시 가능한 레인(상위 N개)에 포함된 세그먼트만 visible 컬렉션에 보관,
///      초과 레인은 컬럼별 overflow count로 누적 (셀 안 “+N 더”).
/// </remarks>
public static class WeekSpanLayoutCalculator
{
    /// <summary>표시 가능한 최대 레인 수. 넘치면 셀별 “+N 더” 표시.</summary>
    public const int DefaultMaxVisibleLanes = 3;

    /// <summary>
    /// 주어진 일정이 multi-day schedule 인지 판정. start/end 파싱 실패 시 false.
    /// </summary>
    public static bool IsMultiDaySchedule(CalendarItem item, out DateOnly startDate, out DateOnly endDate)
    {
        // Both out values are reset before any early return, so a false result always leaves them
        // at default.
        startDate = default;
        endDate = default;
        if (item.ItemType != CalendarItemType.Schedule) return false;
        if (!DateOnly.TryParseExact(item.StartDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out startDate))
        {
            return false;
        }
        // A null or blank EndDate marks a single-day item, so it returns false here without an
        // attempt to parse it.
        if (string.IsNullOrWhiteSpace(item.EndDate) ||
            !DateOnly.TryParseExact(item.EndDate, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out endDate))
        {
            return false;
        }
        // Equal start and end dates count as single-day, and so does an end date before the start
        // date.
        return endDate > startDate;
    }

    /// <summary>
    /// 주어진 week(Mon ~ Sun) 안에 걸치는 multi-day 일정을 레인 단위로 묶어 돌려준다.
    /// </summary>
    public static WeekSpanLayoutResult ComputeWeekSpans(
        DateOnly weekStart,
        IReadOnlyList<CalendarItem> items,
        int maxVisibleLanes = DefaultMaxVisibleLanes)
    {
        // weekEnd is inclusive, the seventh column, six days after weekStart.
        DateOnly weekEnd = weekStart.AddDays(6);

        // 1) 이 주에 걸치는 multi-day 일정 필터 + (start, end) 캐시
        var candidates = new List<(CalendarItem Item, DateOnly Start, DateOnly End, int SegStart, int SegSpan, bool ContinuesPrev, bool ContinuesNext)>();
        foreach (var it in items)
        {
            if (!IsMultiDaySchedule(it, out var s, out var e)) continue;
            // Inclusive overlap test: an item that ends exactly on weekStart or starts exactly on
            // weekEnd is still kept.
            if (e < weekStart || s > weekEnd) continue;

            // 이 주에 보이는 부분만 clip
            DateOnly visibleStart = s < weekStart ? weekStart : s;
            DateOnly visibleEnd = e > weekEnd ? weekEnd : e;
            // Example: an item that starts two days before weekStart and ends on weekStart+2 clips
            // to column 0 with span 3, and continuesPrev is true.
            int segColStart = visibleStart.DayNumber - weekStart.DayNumber; // 0..6
            int segSpan = visibleEnd.DayNumber - visibleStart.DayNumber + 1; // ≥ 1
            bool continuesPrev = s < weekStart;
            bool continuesNext = e > weekEnd;
            candidates.Add((it, s, e, segColStart, segSpan, continuesPrev, continuesNext));
        }

        // 2) 정렬: 시작 컬럼 ↑ → 길이 ↓ → SortOrder → Title (재현 가능)
        candidates.Sort((a, b) =>
        {
            // Earlier columns come first, and on the same start the longer bar comes first so it
            // takes the lower lane. Ordinal Title is the last tie-break, which keeps the order
            // repeatable except for items equal in every key.
            int c = a.SegStart.CompareTo(b.SegStart);
            if (c != 0) return c;
            c = b.SegSpan.CompareTo(a.SegSpan);
            if (c != 0) return c;
            c = a.Item.SortOrder.CompareTo(b.Item.SortOrder);
            if (c != 0) return c;
            return string.Compare(a.Item.Title, b.Item.Title, StringComparison.Ordinal);
        });

        // 3) Greedy lane assignment
        var laneEnds = new List<int>();           // 각 레인의 마지막 끝 컬럼 (0..6)
        var allSegments = new List<WeekSpanBarSegment>(candidates.Count);
        var visible = new List<WeekSpanBarSegment>();
        var hidden = new int[7];

        foreach (var cand in candidates)
        {
            int assigned = -1;
            // First-fit: a lane is free when its last used column is strictly before the new
            // start. Example: a lane ending at column 2 takes a bar starting at column 3 but not
            // one starting at column 2.
            for (int lane = 0; lane < laneEnds.Count; lane++)
            {
                if (laneEnds[lane] < cand.SegStart)
                {
                    assigned = lane;
                    // The stored end is inclusive: start 3 with span 2 records column 4.
                    laneEnds[lane] = cand.SegStart + cand.SegSpan - 1;
                    break;
                }
            }
            if (assigned < 0)
            {
                // No lane fits, so the bar opens a new lane whose index equals the old lane count.
                assigned = laneEnds.Count;
                laneEnds.Add(cand.SegStart + cand.SegSpan - 1);
            }

            var seg = new WeekSpanBarSegment(
                cand.Item, cand.Start, cand.End,
                cand.SegStart, cand.SegSpan, assigned,
                cand.ContinuesPrev, cand.ContinuesNext);
            allSegments.Add(seg);

            // Visibility depends only on the lane index. A hidden bar adds one to every column it
            // covers, capped at column 6, so a day cell can report how many bars it hides.
            if (assigned < maxVisibleLanes)
            {
                visible.Add(seg);
            }
            else
            {
                // hidden: 해당 컬럼 칸별로 overflow count 누적
                for (int c = cand.SegStart; c < cand.SegStart + cand.SegSpan && c < 7; c++)
                    hidden[c]++;
            }
        }

        // Lanes fill from 0 upward and every lane holds at least one bar. So this equals the
        // smaller of the lanes used and maxVisibleLanes, or 0 when nothing is visible.
        int visibleLaneCount = visible.Count == 0 ? 0 : visible.Max(s => s.LaneIndex) + 1;
        // AllSegments also keeps the hidden bars with their real lane indexes, and the overflow
        // array is handed over as it is.
        return new WeekSpanLayoutResult(visible, allSegments, visibleLaneCount, hidden);
    }
}
