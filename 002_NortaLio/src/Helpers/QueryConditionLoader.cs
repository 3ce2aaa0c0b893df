/*
 * Reopens a saved query result's stored conditions in the query builder window so the query runs
 * again. OpenWithConditions checks that conditions text exists and turns the stored JSON array
 * into query builder parameters through Deserialize. It then opens a non-modal window with
 * automatic running switched on. Each failure path shows a message box and returns without opening
 * anything.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using NortaLio.Models;
using NortaLio.Views;

namespace NortaLio.Helpers;

public static class QueryConditionLoader
{
    /// <summary>
    /// Shape of one stored condition; LogicalOperator falls back to "And" when the property is
    /// absent from the JSON.
    /// </summary>
    private class SavedConditionJson
    {
        [JsonPropertyName("FieldColumnName")]  public string FieldColumnName  { get; set; } = "";
        [JsonPropertyName("OperatorType")]     public string OperatorType     { get; set; } = "";
        [JsonPropertyName("Value")]            public string? Value           { get; set; }
        [JsonPropertyName("LogicalOperator")]  public string LogicalOperator  { get; set; } = "And";
    }

    // =========================================================
    // Mentett lekérdezés feltételeinek betöltése és megnyitása
    // =========================================================
    public static void OpenWithConditions(
        SavedQueryResultInfo queryInfo,
        string connectionString,
        Window? owner = null)
    {
        if (string.IsNullOrWhiteSpace(queryInfo.QueryConditions))
        {
            MessageBox.Show(
                "Ehhez a mentett eredményhez nem találhatók visszatölthető feltételek.",
                "Nincs feltétel",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        QueryBuilderParameters parameters;
        try
        {
            // Any exception thrown while parsing, not only JSON errors, lands in the catch and is
            // reported as an invalid format.
            parameters = Deserialize(queryInfo.QueryConditions, queryInfo.DataSource);
        }
        catch
        {
            MessageBox.Show(
                "A feltételek betöltése nem sikerült (érvénytelen formátum).",
                "Hiba",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        // Also reached when every stored entry was dropped for lacking a field or operator.
        if (parameters == null || parameters.Conditions.Count == 0)
        {
            MessageBox.Show(
                "Ehhez a mentett eredményhez nem találhatók visszatölthető feltételek.",
                "Nincs feltétel",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        parameters.AutoRun = true;

        // Show returns at once, so this method ends while the window stays open; the owner is set
        // only when one is given.
        var window = new QueryBuilderWindowView(connectionString, parameters);
        if (owner != null) window.Owner = owner;
        window.Title = $"Általános lekérdező – újrafuttatás: {queryInfo.Name}";
        window.Show();
    }

    // =========================================================
    // JSON → QueryBuilderParameters
    // =========================================================
    private static QueryBuilderParameters Deserialize(
        string conditionsJson,
        DataSourceType dataSource)
    {
        // A JSON literal null yields an empty list instead of a null reference.
        var raw = JsonSerializer.Deserialize<List<SavedConditionJson>>(conditionsJson)
                  ?? new List<SavedConditionJson>();

        // Entries without a field or operator are dropped. Operator text that Enum.TryParse
        // rejects falls back to Equals, and rejected logical operator text falls back to And. The
        // parse is case-sensitive and also accepts numeric text.
        var conditions = raw
            .Where(c => !string.IsNullOrEmpty(c.FieldColumnName)
                     && !string.IsNullOrEmpty(c.OperatorType))
            .Select(c => new QueryBuilderConditionParameter
            {
                FieldColumnName  = c.FieldColumnName,
                OperatorType     = Enum.TryParse<OperatorType>(c.OperatorType,    out var ot) ? ot : Views.OperatorType.Equals,
                Value            = c.Value,
                LogicalOperator  = Enum.TryParse<LogicalOperatorType>(c.LogicalOperator, out var lo) ? lo : LogicalOperatorType.And
            })
            .ToList();

        return new QueryBuilderParameters
        {
            DataSource = dataSource,
            Conditions = conditions,
            AutoRun    = false  // host sets this to true explicitly if needed
        };
    }
}
