/*
 * Registers process-wide Dapper settings once: underscore column matching, plus handlers that
 * write every DateTime and DateTime? as UTC round-trip text and read it back as UTC.
 * SqliteConnectionFactory calls EnsureInitialized from its constructor, so these settings are in
 * place before any query runs through its connections.
 */
using Dapper;
using System.Data;

namespace DesktopSmartCalendar.Data;

/// <summary>
/// Registers Dapper type handlers so that <see cref="DateTime"/> values are persisted
/// in UTC as ISO-8601 (Round-trip) text columns in SQLite.
/// </summary>
public static class SqliteDapperConfiguration
{
    private static int _initialized;

    public static void EnsureInitialized()
    {
        // Exchange returns the previous value, so only the first caller, which sees 0, performs
        // the registration; every later caller returns at once.
        if (Interlocked.Exchange(ref _initialized, 1) == 1)
        {
            return;
        }

        // Lets snake_case columns such as applied_at fill properties named without underscores,
        // such as AppliedAt.
        DefaultTypeMap.MatchNamesWithUnderscores = true;
        SqlMapper.AddTypeHandler(new UtcDateTimeHandler());
        SqlMapper.AddTypeHandler(new NullableUtcDateTimeHandler());
    }

    private sealed class UtcDateTimeHandler : SqlMapper.TypeHandler<DateTime>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime value)
        {
            // Values whose Kind is not Utc are shifted from local time: at UTC+2, 10:00 local is
            // stored as text ending in T08:00:00.0000000Z.
            var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
            parameter.Value = utc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        }

        public override DateTime Parse(object value)
        {
            // A DateTime from the provider is only relabeled as UTC, not shifted. Text ending in Z
            // parses as UTC and passes through ToUniversalTime unchanged.
            return value switch
            {
                DateTime dateTime => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
                string text => DateTime.Parse(
                    text,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(),
                _ => throw new DataException($"Cannot convert '{value}' to UTC DateTime.")
            };
        }
    }

    private sealed class NullableUtcDateTimeHandler : SqlMapper.TypeHandler<DateTime?>
    {
        public override void SetValue(IDbDataParameter parameter, DateTime? value)
        {
            if (value is null)
            {
                // A null value is written as DBNull so the column receives SQL NULL.
                parameter.Value = DBNull.Value;
                return;
            }

            var utc = value.Value.Kind == DateTimeKind.Utc ? value.Value : value.Value.ToUniversalTime();
            parameter.Value = utc.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        }

        public override DateTime? Parse(object value)
        {
            // Database NULL, a missing value and blank text all read as null; any other text
            // follows the same UTC parsing as the non-nullable handler.
            return value switch
            {
                null => null,
                DBNull => null,
                DateTime dateTime => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
                string text when string.IsNullOrWhiteSpace(text) => null,
                string text => DateTime.Parse(
                    text,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime(),
                _ => throw new DataException($"Cannot convert '{value}' to nullable UTC DateTime.")
            };
        }
    }
}
