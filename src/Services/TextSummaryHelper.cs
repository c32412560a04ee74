/*
 * Folds multi-line text into a single display line by trimming each line, dropping empty lines and
 * joining them with single spaces. It can also shorten the result to a maximum length and end it
 * with an ellipsis.
 */
namespace DesktopSmartCalendar.Services;

/// <summary>
/// 작은 칸(월간 셀, 포스트잇 미리보기 등)에 표시할 텍스트를 "한 줄 요약" 형태로
/// 정규화하는 순수 유틸리티.
///
/// 줄바꿈이 섞인 텍스트가 그대로 표시되면 한 줄짜리 행이나 미리보기의 레이아웃을
/// 부풀릴 수 있다. 표시용으로는 각 줄을 Trim하고 빈 줄을 버린 뒤 공백 하나로 이어
/// 한 줄 요약으로 보여준다. 선택적 최대 길이를 지정하면 잘린 경우 "..."를 덧붙인다.
/// </summary>
public static class TextSummaryHelper
{
    /// <summary>
    /// 입력 문자열을 "한 줄"로 요약한다. 줄바꿈(\n, \r\n, \r)은 공백 하나로 바꾸고,
    /// 줄바꿈으로 갈라진 앞뒤 공백은 제거(Trim)한다.
    /// maxLength가 지정되고 결과가 그보다 길면 maxLength-3자 길이로 잘라 "..."를 붙인다.
    /// maxLength가 null이거나 결과가 짧으면 잘리지 않는다.
    /// 예: SummarizeSingleLine("첫 줄\n둘째 줄", 40) → "첫 줄 둘째 줄"
    /// </summary>
    public static string SummarizeSingleLine(string? text, int? maxLength = null)
    {
        // Null, empty or whitespace-only input always returns an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // 줄바꿈 기준으로 나눠 각 줄을 Trim하고 빈 줄은 버린 뒤 공백 하나로 잇는다.
        var folded = string.Join(' ', text.Replace("\r\n", "\n").Replace('\r', '\n').Split(
            ['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        // Truncates only when max is above 3; for example, max 10 with a 15-character result keeps
        // 7 characters plus "...", or fewer if the cut ends in spaces.
        if (maxLength is { } max && max > 3 && folded.Length > max)
        {
            return folded[..(max - 3)].TrimEnd() + "...";
        }

        return folded;
    }
}
