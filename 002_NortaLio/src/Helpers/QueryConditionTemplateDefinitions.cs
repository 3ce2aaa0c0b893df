/*
 * Supplies the predefined condition templates the query builder can insert. Each template is
 * limited to the listed data sources and builds its condition items from the open company's year
 * when invoked. Both templates here target AuditXML: one sets an equality on afaev, the other
 * brackets biz_datum to the whole year. The year is read from application settings each time
 * CreateItems runs, not when the list is built.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NortaLio.Models;
using NortaLio.Views;

namespace NortaLio.Helpers;

public static class QueryConditionTemplateDefinitions
{
    /// <summary>
    /// Returns a new list on every call; neither template uses the DateTime argument passed to
    /// CreateItems.
    /// </summary>
    public static IReadOnlyList<QueryConditionTemplate> GetTemplates()
        =>
        [
            new QueryConditionTemplate
            {
                DisplayName             = "ÁFA év a megnyitott cég évében",
                Description             = "Az aktuális naptári évhez tartozó AuditXML ÁFA év feltételt szúrja be.",
                AppliesToDataSources    = [DataSourceType.AuditXML],
                CreateItems             = _ =>
                [
                    new QueryConditionTemplateItem
                    {
                        // Without a parsable company year the item is still produced, with a null
                        // value.
                        FieldColumnName  = "afaev",
                        OperatorType     = OperatorType.Equals,
                        Value            = GetOpenCompanyYear()?.ToString(CultureInfo.InvariantCulture),
                        LogicalOperator  = LogicalOperatorType.And
                    }
                ]
            },
            new QueryConditionTemplate
            {
                DisplayName          = "Bizonylat dátum a megnyitott cég évében",
                Description          = "A megnyitott cég definíciójában szereplő év teljes időszakára szűr a bizonylat dátuma alapján.",
                AppliesToDataSources = [DataSourceType.AuditXML],
                CreateItems          = _ => CreateAuditXmlCompanyYearDateTemplateItems()
            }
        ];

    // =========================================================
    // Dátum sablon: a megnyitott cég definíciójából vett év
    // =========================================================

    private static List<QueryConditionTemplateItem> CreateAuditXmlCompanyYearDateTemplateItems()
    {
        // No year yields no items. For example, year 2023 gives biz_datum >= 2023-01-01 and
        // biz_datum <= 2023-12-31, both ends inclusive and joined with And.
        var year = GetOpenCompanyYear();
        return year == null
            ? []
            :
            [
                new QueryConditionTemplateItem
                {
                    FieldColumnName = "biz_datum",
                    OperatorType    = OperatorType.GreaterOrEqual,
                    Value           = new DateTime(year.Value, 1, 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    LogicalOperator = LogicalOperatorType.And
                },
                new QueryConditionTemplateItem
                {
                    FieldColumnName = "biz_datum",
                    OperatorType    = OperatorType.LessOrEqual,
                    Value           = new DateTime(year.Value, 12, 31).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    LogicalOperator = LogicalOperatorType.And
                }
            ];
    }

    private static int? GetOpenCompanyYear()
    {
        var companyYear = Models.AppSettings.Instance.OpenCompanyInfo?.CegEv;
        // Missing or blank year text gives null.
        if (string.IsNullOrWhiteSpace(companyYear)) return null;

        // A whole-text integer is accepted first; surrounding whitespace is allowed.
        if (int.TryParse(companyYear, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year))
            return year;

        // Otherwise the first standalone four-digit number starting with 19 or 20 is taken. For
        // example, "2023/2024" gives 2023, while "FY2023" has no word boundary before the digits
        // and gives null.
        var match = Regex.Match(companyYear, @"\b(19|20)\d{2}\b");
        return match.Success && int.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out year)
            ? year
            : null;
    }
}

/// <summary>
/// Describes one template; an unset CreateItems returns an empty list, and AppliesToDataSources
/// lists the data sources it targets.
/// </summary>
public class QueryConditionTemplate
{
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<DataSourceType> AppliesToDataSources { get; set; } = [];
    public Func<DateTime, List<QueryConditionTemplateItem>> CreateItems { get; set; }
        = _ => [];
}

/// <summary>
/// One condition to insert, carrying the same four fields as a stored condition.
/// </summary>
public class QueryConditionTemplateItem
{
    public string FieldColumnName { get; set; } = string.Empty;
    public OperatorType OperatorType { get; set; }
    public string? Value { get; set; }
    public LogicalOperatorType LogicalOperator { get; set; }
}
