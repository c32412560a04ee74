/*
 * Maps a skin theme JSON file onto properties through System.Text.Json, with each JSON key given
 * by JsonPropertyName. The deserializer sets only the keys present in the file, so any key that is
 * left out keeps the initializer value written here. That lets an older file without the later
 * colour keys still load with the defaults shown. Colours are kept as hex strings and are not
 * checked here, so a malformed value passes through unchanged. Some values have eight hex digits:
 * two leading digits ahead of the six-digit colour named in their summary.
 */
using System.Text.Json.Serialization;

namespace DesktopSmartCalendar.Domain.Models;

/// <summary>
/// 번들 전용 JSON(<c>Resources/Skins/SmoothGlass.json</c> 등).
/// 요소의 모서리 반경은 XAML 정적 <c>CornerRadius</c> 만 따른다 — JSON 에서 읽지 않음.
/// <para><b>버전 2.0</b>: 4단계 표면 톤 + 입력/구분선 토큰이 확장됨. 1.0 JSON (필드 누락) 도 그대로 역직렬화 가능하며
/// 누락된 필드는 속성 기본값으로 채워진다.</para>
/// <para>배경/헤더/푸터 이미지 파일명과 그 이미지 영역의 불투명도
/// (<c>backgroundImageOpacity</c>, <c>headerFooterImageOpacity</c>) 를 포함한다.</para>
/// </summary>
public sealed class SkinJsonDocument
{
    /// <summary>
    /// A file without "id" leaves this empty, not null.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Name and Subtitle default to empty strings in the same way when their keys are missing.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("subtitle")]
    public string Subtitle { get; set; } = string.Empty;

    /// <summary>배경·보조 이미지 공통 기본 불투명도.</summary>
    [JsonPropertyName("defaultOpacity")]
    public double DefaultOpacity { get; set; } = 0.88;

    /// <summary>강조 색(16진 RGB).</summary>
    [JsonPropertyName("accentHex")]
    public string AccentHex { get; set; } = "#4D8EFF";

    /// <summary>창 배경 글라스 기본 색. v2 이상.</summary>
    [JsonPropertyName("windowGlassBaseHex")]
    public string WindowGlassBaseHex { get; set; } = "#191B23";

    /// <summary>평일 셀 유리 #0B0E15. v2 이상.</summary>
    [JsonPropertyName("gridBodyBaseHex")]
    public string GridBodyBaseHex { get; set; } = "#0B0E15";

    /// <summary>요일 헤더 유리 #1D2027. v2 이상.</summary>
    [JsonPropertyName("gridHeaderBaseHex")]
    public string GridHeaderBaseHex { get; set; } = "#1D2027";

    /// <summary>모달 팝업 배경. v2 이상.</summary>
    [JsonPropertyName("modalBgHex")]
    public string ModalBgHex { get; set; } = "#EB1D2027";

    /// <summary>surface-container-low #191B23. v2 이상.</summary>
    [JsonPropertyName("surfaceElevatedHex")]
    public string SurfaceElevatedHex { get; set; } = "#B3191B23";

    /// <summary>surface-container-high #272A31, 팔레트 칩 배경. v2 이상.</summary>
    [JsonPropertyName("surfaceHighHex")]
    public string SurfaceHighHex { get; set; } = "#A6272A31";

    /// <summary>surface-container-highest #32353C. v2 이상.</summary>
    [JsonPropertyName("surfaceHighestHex")]
    public string SurfaceHighestHex { get; set; } = "#CC32353C";

    /// <summary>input/textarea 배경 #0B0E15. v2 이상.</summary>
    [JsonPropertyName("inputBgHex")]
    public string InputBgHex { get; set; } = "#CC0B0E15";

    /// <summary>outline-variant #424754 hairline. v2 이상.</summary>
    [JsonPropertyName("hairlineHex")]
    public string HairlineHex { get; set; } = "#59424754";

    /// <summary>
    /// The three text tones are plain six-digit colours, from primary through secondary to muted.
    /// </summary>
    [JsonPropertyName("textPrimaryHex")]
    public string TextPrimaryHex { get; set; } = "#E1E2EC";

    [JsonPropertyName("textSecondaryHex")]
    public string TextSecondaryHex { get; set; } = "#C2C6D6";

    /// <summary>
    /// Muted text is the dimmest of the three default text colours.
    /// </summary>
    [JsonPropertyName("textMutedHex")]
    public string TextMutedHex { get; set; } = "#8C909F";

    /// <summary>
    /// Sunday and Saturday get their own colours, separate from the weekday text colours.
    /// </summary>
    [JsonPropertyName("sundayHex")]
    public string SundayHex { get; set; } = "#F28B82";

    /// <summary>
    /// The default Saturday colour is a six-digit value like the Sunday one.
    /// </summary>
    [JsonPropertyName("saturdayHex")]
    public string SaturdayHex { get; set; } = "#7CA8FF";

    /// <summary>
    /// Default colour of the ring drawn around important items.
    /// </summary>
    [JsonPropertyName("importantRingHex")]
    public string ImportantRingHex { get; set; } = "#EF4444";

    /// <summary>
    /// The sticky note colours are a separate group from the calendar surfaces, with body, header,
    /// text and border.
    /// </summary>
    [JsonPropertyName("stickyBodyHex")]
    public string StickyBodyHex { get; set; } = "#F6E05E";

    /// <summary>
    /// Default header colour, a shade apart from the body colour.
    /// </summary>
    [JsonPropertyName("stickyHeaderHex")]
    public string StickyHeaderHex { get; set; } = "#F1D442";

    /// <summary>
    /// Default dark text colour that sits on the light sticky body.
    /// </summary>
    [JsonPropertyName("stickyTextHex")]
    public string StickyTextHex { get; set; } = "#1F2430";

    /// <summary>
    /// The border has eight hex digits, with two leading digits ahead of the same six digits used
    /// by StickyTextHex.
    /// </summary>
    [JsonPropertyName("stickyBorderHex")]
    public string StickyBorderHex { get; set; } = "#401F2430";

    /// <summary>밝은 테마 여부.</summary>
    [JsonPropertyName("isLightTheme")]
    public bool IsLightTheme { get; set; }

    /// <summary>배경 이미지 파일명(.jpg/.png). 빈값이면 그라디언트 폴백이 사용된다.</summary>
    [JsonPropertyName("backgroundImageFileName")]
    public string? BackgroundImageFileName { get; set; }

    /// <summary>상단 보조 이미지(헤더 영역) 파일명. 빈값이면 그라디언트 폴백.</summary>
    [JsonPropertyName("topImageFileName")]
    public string? TopImageFileName { get; set; }

    /// <summary>하단 보조 이미지(푸터 영역) 파일명. 빈값이면 그라디언트 폴백.</summary>
    [JsonPropertyName("bottomImageFileName")]
    public string? BottomImageFileName { get; set; }

    /// <summary>배경 이미지 불투명도(기본 0.9).</summary>
    [JsonPropertyName("backgroundImageOpacity")]
    public double BackgroundImageOpacity { get; set; } = 0.9;

    /// <summary>헤더/푸터 이미지 불투명도(기본 0.35).</summary>
    [JsonPropertyName("headerFooterImageOpacity")]
    public double HeaderFooterImageOpacity { get; set; } = 0.35;
}
