/*
 * Extension methods add unnamed DuckDB parameters to a command, so the order of the calls must
 * match the order of placeholders in the SQL. Other helpers build escaped LIKE patterns, clamp row
 * limits and match a string against a list of allowed values.
 */
using System;
using System.Data.Common;
using DuckDB.NET.Data;

namespace NortaLio.Services;

internal static class SqlParameterBindingHelper
{
    public static void AddStringParameter(this DbCommand command, string value)
    {
        command.Parameters.Add(new DuckDBParameter(value));
    }

    public static void AddIntParameter(this DbCommand command, int value)
    {
        command.Parameters.Add(new DuckDBParameter(value));
    }

    public static void AddDecimalParameter(this DbCommand command, decimal value)
    {
        command.Parameters.Add(new DuckDBParameter(value));
    }

    public static void AddDateParameter(this DbCommand command, DateOnly value)
    {
        command.Parameters.Add(new DuckDBParameter(value));
    }

    public static string BuildContainsLikePattern(string value)
    {
        return $"%{EscapeLikeValue(value)}%";
    }

    public static string BuildStartsWithLikePattern(string value)
    {
        return $"{EscapeLikeValue(value)}%";
    }

    /// <summary>
    /// Uses '!' as the escape character and doubles it first so the escapes added afterwards are
    /// not escaped again; the pattern only works when the query's LIKE names '!' as its escape.
    /// Example: " 5%_a " becomes "5!%!_a".
    /// </summary>
    private static string EscapeLikeValue(string value)
    {
        return value
            .Trim()
            .Replace("!", "!!")
            .Replace("%", "!%")
            .Replace("_", "!_");
    }

    /// <summary>
    /// Example with defaultLimit 20: null gives 20, 500 gives 100 and 0 gives 1.
    /// </summary>
    public static int NormalizeLimit(int? value, int defaultLimit, int minValue = 1, int maxLimit = 100)
    {
        return Math.Clamp(value ?? defaultLimit, minValue, maxLimit);
    }

    /// <summary>
    /// Returns the allowed entry in its own casing, e.g. " Month " matched against "month" gives
    /// "month"; no match or a null input gives null.
    /// </summary>
    public static string? NormalizeEnum(string? value, params string[] allowedValues)
    {
        var normalizedValue = value?.Trim();
        return Array.Find(
            allowedValues,
            allowed => string.Equals(allowed, normalizedValue, StringComparison.OrdinalIgnoreCase));
    }
}
