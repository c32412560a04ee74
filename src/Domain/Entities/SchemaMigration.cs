/*
 * Records one applied schema migration: its version, description and when it was applied.
 */
namespace DesktopSmartCalendar.Domain.Entities;

/// <summary>
/// 적용된 마이그레이션 이력.
/// </summary>
public sealed class SchemaMigration
{
    public int Version { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime AppliedAt { get; set; }
}
