/*
 * Converts decimals, timestamps, dates and enums to and from invariant-culture strings for SQLite
 * columns, so stored text does not depend on the machine's culture.
 */
using System.Globalization;

namespace Plumber.Infrastructure.Sqlite;

internal static class SqliteConvert
{
    public static string Dec(decimal value) => value.ToString(CultureInfo.InvariantCulture);

    public static decimal ToDec(object value) => decimal.Parse((string)value, CultureInfo.InvariantCulture);

    /// <summary>
    /// The "O" format keeps the offset and full tick precision, so ToTs can parse it back exactly.
    /// </summary>
    public static string Ts(DateTimeOffset value) => value.ToString("O", CultureInfo.InvariantCulture);

    public static DateTimeOffset ToTs(object value) => DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    public static string? Day(DateOnly? value) => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A NULL column gives null. Any other value must be a date string.
    /// </summary>
    public static DateOnly? ToDay(object value) => value is DBNull || value is null
        ? null
        : DateOnly.Parse((string)value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Enum names are matched case-sensitively.
    /// </summary>
    public static TEnum ToEnum<TEnum>(object value) where TEnum : struct, Enum => Enum.Parse<TEnum>((string)value);

    public static object OrDbNull(object? value) => value ?? DBNull.Value;
}
