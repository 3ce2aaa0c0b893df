using System.Data;
using DuckDB.NET.Data;

namespace NortaLio.Tests;

/// <summary>
/// Company databases made with the program's own code, each in a fresh temp folder. The sample
/// company is Data/Sample/sample-auditxml.xml (Tiszavirág Kereskedelmi Kft., 2024).
/// </summary>
internal static class SampleCompany
{
    /// <summary>A file or folder of the test data (Data/...).</summary>
    internal static string Data(params string[] parts) => Path.Combine([AppContext.BaseDirectory, "Data", .. parts]);

    internal static string XmlPath => Data("Sample", "sample-auditxml.xml");

    private static DbInfo Info => new() { Cegnev = "Tiszavirág Kereskedelmi Kft.", Adoszam = "25318744-2-03", CegEv = "2024" };

    /// <summary>A new company file with db_info filled and no AuditXML data; returns its path.</summary>
    internal static string CreateEmpty()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("nortalio-").FullName, "minta.awdb");
        Assert.True(new DuckDbDatabaseService().CreateDatabase(path, Info, out var error), error);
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

    /// <summary>Opens the company (a new imported sample if none is given) as the program does; returns its path.</summary>
    internal static string Open(string? path = null)
    {
        AppSettings.Instance.OpenCompanyInfo = Info;
        AppSettings.Instance.OpenCompanyFilePath = path ??= CreateImported();
        AppSettings.Instance.HasOpenCompany = true;
        return path;
    }

    /// <summary>Runs statements with positional parameters, as the program's editors do.</summary>
    internal static void Exec(string path, string sql, params object?[] values)
    {
        using var connection = DatabaseConnectionHelper.CreateConnection(path);
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var value in values) command.Parameters.Add(new DuckDBParameter(value ?? DBNull.Value));
        command.ExecuteNonQuery();
    }

    internal static DataTable Query(string path, string sql)
    {
        using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(path);
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        var table = new DataTable();
        table.Load(command.ExecuteReader());
        return table;
    }
}

/// <summary>
/// A test that opens companies and meets dialogs (collection AppSettings): the dialogs go to Dialogs; afterwards
/// no company is open and the dialog service is the one before.
/// </summary>
public abstract class CompanyTest : IDisposable
{
    private readonly IDialogService _previous = Dialog.Current;
    internal readonly TestDialogs Dialogs = new();

    protected CompanyTest() => Dialog.Current = Dialogs;

    public virtual void Dispose()
    {
        AppSettings.Instance.HasOpenCompany = false;
        AppSettings.Instance.OpenCompanyFilePath = null;
        AppSettings.Instance.OpenCompanyInfo = null;
        Dialog.Current = _previous;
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
