/*
 * Keeps a DuckDB registry file of known company databases, keyed by file name, under the
 * configured DuckDB directory. Every connection string is built through the path helper, which
 * creates that directory when it is missing. InitializeRegistry opens a connection and brings the
 * schema up to date from embedded SQL scripts. The list, register and last-access methods run that
 * step first, and each public method opens and disposes its own connection. Listing also deletes
 * rows whose file no longer exists.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services;

public static class RegistryDbService
{
    private const string RegistryFileName = "registry.awdb";

    /// <summary>
    /// Creating the directory here means any caller that builds a connection string, including
    /// UnregisterDatabase, gets a directory DuckDB can create the registry file in.
    /// </summary>
    private static string GetRegistryPath()
    {
        var baseDir = AppSettings.Instance.DuckDbDirectory;

        if (!Directory.Exists(baseDir))
        {
            Directory.CreateDirectory(baseDir);
        }

        return Path.Combine(baseDir, RegistryFileName);
    }

    private static string GetConnectionString()
    {
        return $"Data Source={GetRegistryPath()};";
    }

    public static void InitializeRegistry()
    {
        GetRegistryPath(); // Ensures directory
        using var connection = new DuckDBConnection(GetConnectionString());
        connection.Open();
        ApplyMigrations(connection);
    }

    /// <summary>
    /// Works out the schema version already applied, then runs every embedded script whose version
    /// is higher, in name order, on the given open connection.
    /// </summary>
    private static void ApplyMigrations(DuckDBConnection connection)
    {
        // 1. Check current version
        // Version 1.0 is the initial baseline. If registered_databases exists but no registry_version, it's 1.0.
        var currentVersion = new System.Version(0, 0);
        // Three outcomes: the newest registry_version row, 1.0 for a legacy file that has a
        // file_path column but no version table, or 0.0 for a new file. When the result is 0.0,
        // every parseable script is run.
        try 
        {
            using var checkCommand = connection.CreateCommand();
            checkCommand.CommandText = "SELECT count(*) FROM information_schema.tables WHERE table_name = 'registry_version'";
            var existsObj = checkCommand.ExecuteScalar();
            if (existsObj != null && System.Convert.ToInt32(existsObj) > 0)
            {
                // The version is stored as text and ranked by applied_at, not by version value.
                // The row inserted most recently wins.
                checkCommand.CommandText = "SELECT version FROM registry_version ORDER BY applied_at DESC LIMIT 1";
                var vObj = checkCommand.ExecuteScalar();
                if (vObj != null && vObj != System.DBNull.Value && System.Version.TryParse(vObj.ToString(), out var v))
                {
                    currentVersion = v;
                }
            }
            else
            {
                // If registry_version doesn't exist, check if it's an old DB (registered_databases with a file_path column)
                checkCommand.CommandText = @"
                        SELECT count(*) FROM information_schema.columns 
                        WHERE table_name = 'registered_databases' AND column_name = 'file_path'";
                var filePathExists = checkCommand.ExecuteScalar();
                if (filePathExists != null && System.Convert.ToInt32(filePathExists) > 0)
                {
                    // Marks a legacy registry as baseline 1.0 so scripts at or below 1.0 are not
                    // run against tables that already exist.
                    checkCommand.CommandText = @"
                            CREATE TABLE IF NOT EXISTS registry_version (
                                version VARCHAR PRIMARY KEY,
                                applied_at TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                            );
                            INSERT INTO registry_version (version) VALUES ('1.0');";
                    checkCommand.ExecuteNonQuery();
                    currentVersion = new System.Version(1, 0);
                }
            }
        }
        catch 
        {
            // Fallback: 0.0
            currentVersion = new System.Version(0, 0);
        }

        // 2. Find and apply newer migrations
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Migration scripts are embedded resources named
        // "NortaLio.Data.Migrations.Registry.v<version>.sql". Ordering is by string, not by
        // version, so v10 sorts before v2; keep version numbers sortable as text or they run out
        // of order.
        var resourceNames = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("NortaLio.Data.Migrations.Registry.v") && n.EndsWith(".sql"))
            .OrderBy(n => n)
            .ToList();

        foreach (var resourceName in resourceNames)
        {
            // Example: "NortaLio.Data.Migrations.Registry.v1.1.sql" becomes "1.1", which parses to
            // Version(1,1) and runs when the current version is 1.0. A name like "v2.sql" leaves
            // "2", which Version.TryParse rejects, so that script is silently skipped.
            var versionStr = resourceName.Replace("NortaLio.Data.Migrations.Registry.v", "").Replace(".sql", "");
            if (System.Version.TryParse(versionStr, out var migrationVersion))
            {
                // currentVersion does not change inside this loop, and the loop writes nothing to
                // registry_version. The next run decides what to skip only from rows in
                // registry_version.
                if (migrationVersion > currentVersion)
                {
                    try
                    {
                        using var stream = assembly.GetManifestResourceStream(resourceName);
                        if (stream != null)
                        {
                            using var reader = new StreamReader(stream);
                            var sql = reader.ReadToEnd();

                            using var command = connection.CreateCommand();
                            command.CommandText = sql;
                            // The whole script is sent as one command, and no transaction wraps
                            // it. Scripts applied earlier in this run stay applied if a later one
                            // fails.
                            command.ExecuteNonQuery();
                            System.Console.WriteLine($"✓ Registry migration {migrationVersion} applied successfully");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Rethrows with the resource name attached, so a failed migration stops
                        // initialization and the calling method.
                        throw new System.Exception($"Failed to apply registry migration {resourceName}: {ex.Message}", ex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns registry rows sorted by company name, then year descending. It first migrates the
    /// registry, and as a side effect removes rows whose file cannot be found.
    /// </summary>
    public static List<RegistryEntry> GetRegisteredDatabases()
    {
        var result = new List<RegistryEntry>();
        InitializeRegistry();

        using var connection = new DuckDBConnection(GetConnectionString());
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT file_name, company_name, tax_number, company_year, last_access FROM registered_databases ORDER BY company_name ASC, company_year DESC";

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // NULL text columns become empty strings and a NULL last_access becomes
            // DateTime.MinValue, so callers never see DBNull.
            result.Add(new RegistryEntry
            {
                FileName = reader.IsDBNull(0) ? "" : reader.GetString(0),
                CompanyName = reader.IsDBNull(1) ? "" : reader.GetString(1),
                TaxNumber = reader.IsDBNull(2) ? "" : reader.GetString(2),
                CompanyYear = reader.IsDBNull(3) ? "" : reader.GetString(3),
                LastAccess = reader.IsDBNull(4) ? System.DateTime.MinValue : reader.GetDateTime(4)
            });
        }

        // Validate paths (physical existence)
        var validEntries = new List<RegistryEntry>();
        foreach (var entry in result)
        {
            // Rows are removed only after the reader loop has finished. UnregisterDatabase uses
            // its own connection and swallows errors, so a failed delete still leaves the entry
            // out of the result.
            if (File.Exists(entry.FilePath))
            {
                validEntries.Add(entry);
            }
            else
            {
                // Remove stale entry
                UnregisterDatabase(entry.FileName);
            }
        }

        return validEntries;
    }

    /// <summary>
    /// Runs the same validation and stale-row cleanup as GetRegisteredDatabases and keeps only each
    /// entry's FilePath.
    /// </summary>
    public static List<string> GetRegisteredDatabasePaths()
    {
        // Compatibility wrapper
        return GetRegisteredDatabases().Select(x => x.FilePath).ToList();
    }

    /// <summary>
    /// Upserts by file name only, so the directory part of filePath is not stored. Example:
    /// "C:\a\x.awdb" and "D:\b\x.awdb" both map to the row for "x.awdb", and the later call
    /// overwrites the company details.
    /// </summary>
    public static void RegisterDatabase(string filePath, string companyName, string taxNumber, string companyYear = "")
    {
        InitializeRegistry();

        string fileName = Path.GetFileName(filePath);

        using var connection = new DuckDBConnection(GetConnectionString());
        connection.Open();

        using var checkCommand = connection.CreateCommand();
        checkCommand.CommandText = "SELECT count(*) FROM registered_databases WHERE file_name = ?";
        checkCommand.Parameters.Add(new DuckDBParameter(fileName));
        
        var existsObj = checkCommand.ExecuteScalar();
        // Counting first and then choosing UPDATE or INSERT is two separate statements with no
        // transaction between them.
        int exists = System.Convert.ToInt32(existsObj);

        using var command = connection.CreateCommand();
        if (exists > 0)
        {
            // Placeholders are positional, so the parameters below must be added in exactly the
            // order of the question marks. Here fileName comes last, for the WHERE clause.
            command.CommandText = @"
                UPDATE registered_databases 
                SET company_name = ?, tax_number = ?, company_year = ?, last_access = ?
                WHERE file_name = ?";
            command.Parameters.Add(new DuckDBParameter(companyName));
            command.Parameters.Add(new DuckDBParameter(taxNumber));
            command.Parameters.Add(new DuckDBParameter(companyYear));
            command.Parameters.Add(new DuckDBParameter(System.DateTime.Now));
            command.Parameters.Add(new DuckDBParameter(fileName));
        }
        else
        {
            // The id comes from the seq_registry_id sequence, which has to exist in the migrated
            // schema or the insert fails.
            command.CommandText = @"
                INSERT INTO registered_databases (id, file_name, company_name, tax_number, company_year, last_access)
                VALUES (nextval('seq_registry_id'), ?, ?, ?, ?, ?)";
            command.Parameters.Add(new DuckDBParameter(fileName));
            command.Parameters.Add(new DuckDBParameter(companyName));
            command.Parameters.Add(new DuckDBParameter(taxNumber));
            command.Parameters.Add(new DuckDBParameter(companyYear));
            command.Parameters.Add(new DuckDBParameter(System.DateTime.Now));
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Does not run migrations. Any failure, including a missing table or a locked file, is
    /// swallowed, and no error reaches the caller.
    /// </summary>
    public static void UnregisterDatabase(string filePathOrName)
    {
        try
        {
            // Path.GetFileName leaves a bare file name unchanged, so either form matches the
            // stored file_name.
            string fileName = Path.GetFileName(filePathOrName); // So it works even if full path is given

            using var connection = new DuckDBConnection(GetConnectionString());
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM registered_databases WHERE file_name = ?";
            command.Parameters.Add(new DuckDBParameter(fileName));
            command.ExecuteNonQuery();
        }
        catch { }
    }

    /// <summary>
    /// Stamps last_access with local time for a row that already exists. If no row matches, nothing
    /// changes, and errors, including migration failures, are swallowed.
    /// </summary>
    public static void UpdateLastAccess(string filePath)
    {
        // This is now done automatically inside RegisterDatabase if it's re-opened.
        // But for existing code that just wants to update the timestamp:
        try
        {
            InitializeRegistry();
            string fileName = Path.GetFileName(filePath);

            using var connection = new DuckDBConnection(GetConnectionString());
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE registered_databases SET last_access = ? WHERE file_name = ?";
            command.Parameters.Add(new DuckDBParameter(System.DateTime.Now));
            command.Parameters.Add(new DuckDBParameter(fileName));
            
            command.ExecuteNonQuery();
        }
        catch { }
    }
}
