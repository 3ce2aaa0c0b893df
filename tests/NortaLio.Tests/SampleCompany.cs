using DuckDB.NET.Data;
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.Tests;

/// <summary>
/// Company databases made with the program's own code, each in a fresh temp folder. The sample
/// company is Data/Sample/sample-auditxml.xml (Tiszavirág Kereskedelmi Kft., 2024).
/// </summary>
internal static class SampleCompany
{
    internal static string XmlPath => Path.Combine(AppContext.BaseDirectory, "Data", "Sample", "sample-auditxml.xml");

    /// <summary>The connection string DuckDbDatabaseService builds from a file path.</summary>
    internal static string ConnectionString(string path) => $"Data Source={path};";

    /// <summary>A new company file with db_info filled and no AuditXML data; returns its path.</summary>
    internal static string CreateEmpty()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("nortalio-").FullName, "minta.awdb");
        var info = new DbInfo { Cegnev = "Tiszavirág Kereskedelmi Kft.", Adoszam = "25318744-2-03", CegEv = "2024" };
        Assert.True(new DuckDbDatabaseService().CreateDatabase(path, info, out var error), error);
        return path;
    }

    /// <summary>A new company file with the sample AuditXML imported; returns its path.</summary>
    internal static string CreateImported()
    {
        var path = CreateEmpty();
        Import(path, XmlPath);
        return path;
    }

    /// <summary>
    /// The service calls of AuditXmlImportViewModel.RunImportAsync, without its WPF progress
    /// callback and its auditxml_betoltesek rows.
    /// </summary>
    internal static AuditXmlImportService.ImportStats Import(string path, string xmlPath)
    {
        var db = new DuckDbDatabaseService();
        using var connection = (DuckDBConnection)db.OpenConnection(path);
        Assert.True(db.ClearAuditXmlData(connection));
        return AuditXmlImportService.ImportAuditXmlAsync(connection, xmlPath, null).GetAwaiter().GetResult();
    }
}

/// <summary>Dialog service for view models under test: records messages, confirms every question.</summary>
internal sealed class TestDialogs : IDialogService
{
    internal List<string> Messages { get; } = [];
    public void Info(string message, string title = "") => Messages.Add(message);
    public void Warning(string message, string title = "") => Messages.Add(message);
    public void Error(string message, string title = "") => Messages.Add(message);
    public bool Confirm(string message, string title = "") => true;
}
