/*
 * One stored key/value setting; UpdatedAt is set to the UTC creation time and is not updated
 * automatically when Value changes.
 */
namespace DesktopSmartCalendar.Domain.Entities;

/// <summary>
/// 로컬 key/value 설정.
/// 같은 PC 에서 창 재시작 후에도 스킨·투명도·창 배치를 복원하기 위해 읽고 쓴다.
/// 키 이름은 소문자 권장(스키마 <c>ux_settings_key</c> — 대소문자 무시 유니크).
/// </summary>
public sealed class AppSetting
{
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
