using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services;

/// <summary>
/// AuditXML könyvelési tételek időszak szerinti outlier elemzése (számla, partner, napló).
/// A statisztika a NAV elemzéssel közös (NavPeriodOutlierAnalysisService.WrapGroupedSql).
/// </summary>
public class AuditXmlPeriodOutlierAnalysisService
{
    public List<PeriodOutlierAnalysisRow> Analyze(PeriodOutlierAnalysisRequest request, string analysisDisplayName)
    {
        // Months follow the performance date, as in the turnover views. An account takes each entry on
        // both its sides: the debit account and the credit account.
        var (source, key, label) = request.AnalysisKey switch
        {
            "audit_account" => ("(SELECT teljdatum, naplo_kod, osszeg, tszamla AS szamla, tszamla_nev AS szamla_nev FROM v_auditxml_teljes UNION ALL SELECT teljdatum, naplo_kod, osszeg, kszamla, kszamla_nev FROM v_auditxml_teljes)",
                "TRIM(szamla)", "TRIM(szamla) || COALESCE(' – ' || NULLIF(TRIM(szamla_nev), ''), '')"),
            "audit_partner" => ("v_auditxml_teljes", "TRIM(partner_kod)",
                "COALESCE(NULLIF(TRIM(partner_nev), ''), TRIM(partner_kod)) || COALESCE(' (' || NULLIF(TRIM(partner_adoszam), '') || ')', '')"),
            "audit_journal" => ("v_auditxml_teljes", "CAST(naplo_kod AS VARCHAR)", "COALESCE(NULLIF(TRIM(naplo_nev), ''), CAST(naplo_kod AS VARCHAR))"),
            _ => throw new InvalidOperationException("Ismeretlen AuditXML elemzés: " + request.AnalysisKey)
        };

        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(request.DatabasePath);
        using var command = connection.CreateCommand();
        var filters = string.Empty;
        if (request.FromDate.HasValue) { filters += " AND teljdatum >= CAST(? AS DATE)"; command.Parameters.Add(new DuckDBParameter(request.FromDate.Value.Date)); }
        if (request.ToDate.HasValue) { filters += " AND teljdatum <= CAST(? AS DATE)"; command.Parameters.Add(new DuckDBParameter(request.ToDate.Value.Date)); }
        // An empty journal list means the user deselected every journal, so nothing is returned.
        if (request.AuditJournalCodes is { } codes)
        {
            filters += codes.Count == 0 ? " AND FALSE" : $" AND naplo_kod IN ({string.Join(", ", codes.Select(_ => "?"))})";
            codes.ForEach(c => command.Parameters.Add(new DuckDBParameter(c)));
        }

        var groupedSql = $"""
            SELECT
                DATE_TRUNC('month', teljdatum) AS period_start,
                {key} AS dimension_key,
                MIN({label}) AS dimension_label,
                SUM(ABS(osszeg)) AS total_amount,
                COUNT(*) AS entry_count
            FROM {source} t
            WHERE teljdatum IS NOT NULL
              AND ABS(COALESCE(osszeg, 0)) > 0
              AND COALESCE({key}, '') <> ''
            {filters}
            GROUP BY 1, 2
            """;
        command.CommandText = NavPeriodOutlierAnalysisService.WrapGroupedSql(groupedSql, request, "AuditXML");
        using var reader = command.ExecuteReader();
        return NavPeriodOutlierAnalysisService.ReadRows(reader, analysisDisplayName);
    }
}
