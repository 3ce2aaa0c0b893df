/*
 * Turns a local analysis result into a JSON extract of chosen columns and rows, meant to be sent
 * once. BuildApproved takes the column keys and row indices a user picked. BuildAutomatic applies
 * a normalized sharing policy, which allows only permitted aggregate measures grouped by validated
 * dimensions with large enough groups. Both hand their column and row indices to Build, which
 * serializes them and returns null when nothing qualifies or the output is too long. CanSend
 * checks the current policy against the one stored at build time, and Consume hands out the JSON
 * at most once through an interlocked flag.
 */
using System.Data;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using NortaLio.Models;

namespace NortaLio.Services;

/// <summary>Jóváhagyott adatküldés egyetlen célgépi hívásához.</summary>
internal sealed class AiOutboundExtract
{
    /// <summary>
    /// Build rejects oversized output outright rather than trimming rows.
    /// </summary>
    private const int MaxJsonLength = 16_000;
    private static readonly JsonSerializerOptions PreviewOptions = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Latin1Supplement, UnicodeRanges.LatinExtendedA)
    };
    /// <summary>
    /// Computed once per type load from every specific culture's region; only the "currency"
    /// dimension check uses it.
    /// </summary>
    private static readonly HashSet<string> CurrencyCodes = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
        .Select(culture => new RegionInfo(culture.Name).ISOCurrencySymbol)
        .Where(code => code != "XXX").ToHashSet(StringComparer.Ordinal);

    private readonly AiDataSharingPolicy? _automaticPolicy;
    private readonly string _resultHandle;
    /// <summary>
    /// Zero until Consume succeeds and one afterwards. It is read with Volatile and set with
    /// Interlocked.Exchange, so two concurrent callers cannot both receive the JSON.
    /// </summary>
    private int _consumed;

    private AiOutboundExtract(string resultHandle, string json, string[] fields, int rowCount,
        AiDataSharingPolicy? automaticPolicy)
    {
        _resultHandle = resultHandle;
        Json = json;
        Fields = Array.AsReadOnly(fields);
        RowCount = rowCount;
        _automaticPolicy = automaticPolicy;
    }

    public string Json { get; }
    public IReadOnlyList<string> Fields { get; }
    public int RowCount { get; }
    public bool IsAutomatic => _automaticPolicy is not null;

    public bool Matches(LocalAnalysisResult result) =>
        string.Equals(result.Handle, _resultHandle, StringComparison.Ordinal);

    public static AiOutboundExtract? BuildApproved(LocalAnalysisResult result, IEnumerable<string> selectedKeys,
        int rowLimit, IEnumerable<int>? selectedRowIndices = null)
    {
        // Column metadata that does not line up with the table, or a limit below 1, yields no
        // extract.
        if (result.Columns.Count != result.Table.Columns.Count || rowLimit < 1)
            return null;
        var keys = selectedKeys.ToHashSet(StringComparer.Ordinal);
        // Indices follow table column order, not the order of selectedKeys, and unknown keys are
        // ignored; keys {"b","a"} over columns a,b,c give [0,1].
        int[] indices = Enumerable.Range(0, result.Columns.Count)
            .Where(index => keys.Contains(result.Columns[index].Key)).ToArray();
        IEnumerable<int> rowSelection = selectedRowIndices ?? Enumerable.Range(0, result.Table.Rows.Count);
        // Out-of-range indices are dropped and duplicates keep their first position, then the list
        // is capped at the smaller of the two limits. For example, [3,3,-1,0] over 5 rows with
        // limit 1 gives [3].
        IEnumerable<int> rows = rowSelection
            .Where(index => index >= 0 && index < result.Table.Rows.Count)
            .Distinct().Take(Math.Min(rowLimit, AiDataSharingPolicy.MaxApprovedRows));
        return Build(result, indices, rows, null);
    }

    public static AiOutboundExtract? BuildAutomatic(LocalAnalysisResult result, AiDataSharingPolicy policy)
    {
        // The normalized copy is what gets stored, and CanSend later compares against it.
        AiDataSharingPolicy normalized = policy.Normalize();
        if (normalized.Mode != AiDataSharingMode.AllowedAggregates || !result.CanAutomaticallyDisclose
            || result.IsTruncated || result.Columns.Count != result.Table.Columns.Count
            || result.GroupSizes.Count != result.Table.Rows.Count)
            return null;
        // Every non-aggregate column counts as a dimension, and a single disallowed one rejects
        // the whole extract rather than being dropped.
        int[] dimensions = Enumerable.Range(0, result.Columns.Count).Where(index => !result.Columns[index].IsAggregate).ToArray();
        if (dimensions.Any(index => !result.Columns[index].IsSafeDimension ||
            !normalized.AllowedDimensions.Contains(result.Columns[index].Key, StringComparer.Ordinal)))
            return null;
        // Aggregates missing from AllowedMeasures are left out silently; only when none remain is
        // the extract refused.
        int[] measures = Enumerable.Range(0, result.Columns.Count)
            .Where(index => result.Columns[index].IsAggregate &&
                normalized.AllowedMeasures.Contains(result.Columns[index].Key, StringComparer.Ordinal)).ToArray();
        if (measures.Length == 0) return null;
        // Rows that fail a check are skipped rather than failing the build. A row survives only
        // when its group size reaches the minimum, every dimension value passes IsAllowedDimension
        // and every measure is numeric or null. The first RowLimit survivors are taken.
        IEnumerable<int> rows = Enumerable.Range(0, result.Table.Rows.Count)
            .Where(index => result.GroupSizes[index] >= normalized.MinimumGroupSize &&
                dimensions.All(dimension => IsAllowedDimension(result.Columns[dimension].Key,
                    result.Table.Rows[index][dimension])) &&
                measures.All(measure => IsNumericOrNull(result.Table.Rows[index][measure])))
            .Take(normalized.RowLimit);
        // Output puts dimensions first and measures after them, each group in table order.
        return Build(result, [.. dimensions, .. measures], rows, normalized);
    }

    private static AiOutboundExtract? Build(LocalAnalysisResult result, int[] indices,
        IEnumerable<int> rowIndices, AiDataSharingPolicy? automaticPolicy)
    {
        if (indices.Length == 0) return null;
        var columns = indices.Select(index => result.Columns[index]).ToArray();
        // Materializing here runs the callers' deferred row filters exactly once.
        var rows = rowIndices.Select(rowIndex => indices.Select(index =>
            ToJsonValue(result.Table.Rows[rowIndex], index, result.Columns[index], automaticPolicy)).ToArray()).ToArray();
        if (rows.Length == 0) return null;
        string json = JsonSerializer.Serialize(new
        {
            disclosure = "selected_values_only",
            fields = columns.Select(column => new { key = column.Key, name = column.Label }),
            rows
        }, PreviewOptions);
        // The length is counted in UTF-16 characters of the indented text.
        if (json.Length > MaxJsonLength) return null;
        return new AiOutboundExtract(result.Handle, json,
            columns.Select(column => column.Key).ToArray(), rows.Length, automaticPolicy);
    }

    private static object? ToJsonValue(DataRow row, int index, LocalAnalysisColumn column,
        AiDataSharingPolicy? automaticPolicy)
    {
        object value = row[index];
        if (value == DBNull.Value) return null;
        // IsNumericOrNull has already vetted these values, so the decimal conversion is in range;
        // 12.3456 with 2 digits becomes 12.35.
        if (automaticPolicy is not null && column.IsAggregate)
        {
            return Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture),
                automaticPolicy.RoundingDigits);
        }
        // Infinite or NaN doubles and floats fall through to the IFormattable branch and are
        // written as strings. DateTime loses fractional seconds and kind.
        return value switch
        {
            string or bool or decimal or long or int or short or byte
                or ulong or uint or ushort or sbyte => value,
            double number when double.IsFinite(number) => number,
            float number when float.IsFinite(number) => number,
            DateTime dateTime => dateTime.ToString("yyyy-MM-ddTHH:mm:ss",
                CultureInfo.InvariantCulture),
            DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// DBNull passes, so empty aggregates do not exclude a row.
    /// </summary>
    private static bool IsNumericOrNull(object value) => value is DBNull or decimal or long or int or short or byte
        or ulong or uint or ushort or sbyte || (value is double d && IsConvertibleNumber(d))
        || (value is float f && IsConvertibleNumber(f));

    /// <summary>
    /// Finite values of magnitude below 7.9e28 stay inside what Convert.ToDecimal accepts in
    /// ToJsonValue.
    /// </summary>
    private static bool IsConvertibleNumber(double value) =>
        double.IsFinite(value) && Math.Abs(value) < 7.9e28;

    private static bool IsAllowedDimension(string key, object value)
    {
        if (value is DBNull) return false;
        // Each key has its own allowlist, and unknown keys are refused. The "month" value must be
        // yyyy-MM text, because appending "-01" must parse exactly, so a single-digit month fails.
        // The "vat_rate" value must be a plain decimal between 0 and 1 of at most six characters.
        return key switch
        {
            "month" => value is string v && DateOnly.TryParseExact(v + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
            "direction" => value is "INBOUND" or "OUTBOUND",
            "currency" => value is string v && CurrencyCodes.Contains(v),
            "vat_rate" => value is string v && decimal.TryParse(v, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out decimal rate) && rate is >= 0m and <= 1m && v.Length <= 6,
            _ => false
        };
    }

    internal bool CanSend(AiDataSharingPolicy policy, AiDataSharingMode? chatLimit)
    {
        // Once consumed, an extract can never be sent again.
        if (Volatile.Read(ref _consumed) != 0)
            return false;

        var mode = policy.GetEffectiveMode(chatLimit);
        // Approved extracts only need the effective mode to be at least SelectedValues.
        if (_automaticPolicy is null)
            return mode >= AiDataSharingMode.SelectedValues;

        // Automatic extracts need exactly AllowedAggregates and an unchanged policy. The dimension
        // and measure lists must match in order.
        AiDataSharingPolicy normalized = policy.Normalize();
        return mode == AiDataSharingMode.AllowedAggregates
            && normalized.AllowedDimensions.SequenceEqual(_automaticPolicy.AllowedDimensions, StringComparer.Ordinal)
            && normalized.AllowedMeasures.SequenceEqual(_automaticPolicy.AllowedMeasures, StringComparer.Ordinal)
            && normalized.MinimumGroupSize == _automaticPolicy.MinimumGroupSize
            && normalized.RowLimit == _automaticPolicy.RowLimit
            && normalized.RoundingDigits == _automaticPolicy.RoundingDigits;
    }

    internal string Consume(AiDataSharingPolicy policy, AiDataSharingMode? chatLimit)
    {
        // Exchange decides the winner even when two callers both passed CanSend; the loser gets
        // the exception.
        if (!CanSend(policy, chatLimit) || Interlocked.Exchange(ref _consumed, 1) != 0)
            throw new InvalidOperationException("A kivonat a jelenlegi adatküldési szabállyal már nem küldhető el.");
        return Json;
    }
}
