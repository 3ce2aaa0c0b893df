/*
 * Opens and manages DuckDB database files that each carry a single-row metadata table, db_info.
 * Read-write opens run the embedded SQL migrations and stamp the last-access time. Read-only opens
 * skip both. Directory scans open each .awdb file read-only to read its db_info row. Creation runs
 * the migrations on the empty file before inserting the first db_info row. The verzio column of
 * that row is what ApplyMigrations reads to decide which scripts still need to run, and
 * UpdateDbVersion writes it after each script.
 */
using System.Data.Common;
using System.IO;
using NortaLio.Models;
using NortaLio.Services.Interfaces;
using DuckDB.NET.Data;

namespace NortaLio.Services;

public class DuckDbDatabaseService : IDatabaseService
{

    /// <summary>
    /// Accepts either a full connection string or a bare path, so "C:\\cegek\\a.awdb" becomes "Data
    /// Source=C:\\cegek\\a.awdb;". The check for "Data Source" ignores case. Migrations run before
    /// the last-access stamp so that db_info exists when it is written.
    /// </summary>
    public DbConnection OpenConnection(string connectionString)
    {
        string finalConnectionString = connectionString;
        if (!connectionString.Contains("Data Source", StringComparison.OrdinalIgnoreCase))
        {
            // Assume it's a file path
            finalConnectionString = $"Data Source={connectionString};";
        }
        
        var connection = new DuckDBConnection(finalConnectionString);
        try
        {
            connection.Open();
        }
        catch (Exception ex) when (ex.Message.Contains("process cannot access the file") || ex.Message.Contains("File is already open"))
        {
             throw new IOException($"Az adatbázis fájl zárolva van egy másik folyamat által (pl. DuckDB CLI vagy másik példány). Kérjük, zárja be a másik alkalmazást!\n\nEredeti hiba: {ex.Message}", ex);
        }
        
        // Ensure schema/migrations are applied
        EnsureSchema(connection);
        UpdateLastAccess(connection);

        return connection;
    }

    /// <summary>
    /// Never calls EnsureSchema or UpdateLastAccess, because a READ_ONLY connection cannot write. A
    /// file opened only this way is therefore not migrated.
    /// </summary>
    public DbConnection OpenReadOnlyConnection(string connectionString)
    {
        // Force READ_ONLY access to prevent file locking issues
        string finalConnectionString = connectionString;
        if (!connectionString.Contains("Data Source", StringComparison.OrdinalIgnoreCase))
        {
            finalConnectionString = $"Data Source={connectionString};";
        }

        // Any access_mode already present, whatever its value, is left alone. Otherwise "a.awdb"
        // becomes "Data Source=a.awdb;", the trailing semicolon is trimmed, and the result is
        // "Data Source=a.awdb;access_mode=READ_ONLY;".
        if (!finalConnectionString.Contains("access_mode", StringComparison.OrdinalIgnoreCase))
        {
             finalConnectionString = $"{finalConnectionString.TrimEnd(';')};access_mode=READ_ONLY;";
        }

        var connection = new DuckDBConnection(finalConnectionString);
        try
        {
            connection.Open();
        }
        catch (Exception ex) when (ex.Message.Contains("process cannot access the file") || ex.Message.Contains("File is already open"))
        {
             throw new IOException($"Nem sikerült megnyitni az adatbázist olvasásra (Read-Only), mert egy másik folyamat írásra zárolta.\nEllenőrizze, hogy nem fut-e a DuckDB CLI (írás módban) vagy más példány!\n\nEredeti hiba: {ex.Message}", ex);
        }
        
        return connection;
    }

    /// <summary>
    /// Best-effort stamp: every failure is swallowed, so opening a file that lacks db_info still
    /// succeeds.
    /// </summary>
    private void UpdateLastAccess(DuckDBConnection connection)
    {
        try
        {
            using var command = connection.CreateCommand();
            // There is no WHERE clause, so every row in db_info gets the local DateTime.Now. If
            // the table is empty, nothing is stored.
            command.CommandText = "UPDATE db_info SET utolso_megnyitas = ?";
            
            command.Parameters.Add(new DuckDBParameter(DateTime.Now));
            command.ExecuteNonQuery();
        }
        catch
        {
            // Ignore errors if table doesn't exist or connection issues
        }
    }

    /// <summary>
    /// Only DuckDB connections are supported; any other DbConnection type raises ArgumentException.
    /// The schema comes entirely from the embedded migration scripts.
    /// </summary>
    public void EnsureSchema(DbConnection connection)
    {
        // Only applyMigrations, no explicit CREATE TABLE anymore
        if (connection is DuckDBConnection duckDbConnection)
        {
            ApplyMigrations(duckDbConnection);
        }
        else
        {
            throw new ArgumentException("DuckDbDatabaseService only supports DuckDBConnection");
        }
    }

    public async Task<List<DatabaseFileInfo>> GetAvailableDatabasesAsync(string directory)
    {
        // The file scan and every open run on a thread-pool thread, so the caller is not blocked
        // by disk access.
        return await Task.Run(() =>
        {
            var result = new List<DatabaseFileInfo>();
            // A missing directory yields an empty list rather than an error.
            if (!Directory.Exists(directory))
                return result;

            // Only the top level is searched, and only the .awdb extension is matched.
            var files = Directory.GetFiles(directory, "*.awdb", SearchOption.TopDirectoryOnly);
            
            // Every file found gets an entry, valid or not. IsValid becomes true only after a
            // db_info row has been read, and any failure along the way lands in ErrorMessage.
            foreach (var filePath in files)
            {
                var fileInfo = new DatabaseFileInfo
                {
                    FileName = Path.GetFileName(filePath),
                    FilePath = filePath,
                    IsValid = false
                };

                try
                {
                    // Open read-only connection
                    var connectionString = $"Data Source={filePath};access_mode=READ_ONLY;";
                    using var connection = new DuckDBConnection(connectionString);
                    connection.Open();

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT * FROM db_info LIMIT 1";
                        using var reader = command.ExecuteReader();
                        if (reader.Read())
                        {
                            fileInfo.DbInfo = ReadDbInfo(reader);
                            fileInfo.IsValid = true;
                        }
                        else
                        {
                            fileInfo.ErrorMessage = "A db_info tábla üres.";
                        }
                    }
                }
                catch (Exception ex)
                {
                    fileInfo.ErrorMessage = $"Hiba: {ex.Message}";
                }

                result.Add(fileInfo);
            }
            return result;
        });
    }

    /// <summary>
    /// Reads the reader's current row by column name. Each listed text column must exist in the
    /// result, otherwise the indexer throws, which the directory scan records as an error for that
    /// file.
    /// </summary>
    private DbInfo ReadDbInfo(DuckDBDataReader reader)
    {
        var info = new DbInfo
        {
            Cegnev = reader["cegnev"]?.ToString() ?? string.Empty,
            Megjegyzes = reader["megjegyzes"]?.ToString() ?? string.Empty,
            Adoszam = reader["adoszam"]?.ToString() ?? string.Empty,
            Cegjegyzekszam = reader["cegjegyzekszam"]?.ToString() ?? string.Empty,
            Szekhely = reader["szekhely"]?.ToString() ?? string.Empty,
            Kapcsolattarto = reader["kapcsolattarto"]?.ToString() ?? string.Empty,
            Email = reader["email"]?.ToString() ?? string.Empty,
            Telefonszam = reader["telefonszam"]?.ToString() ?? string.Empty,
            CegEv = reader["ceg_ev"]?.ToString() ?? string.Empty,
            Verzio = reader["verzio"]?.ToString() ?? string.Empty
        };

        // Date columns are read only when they are not NULL; otherwise the property keeps DbInfo's
        // default value.
        if (reader["letrehozas"] != DBNull.Value) 
            info.Letrehozas = reader.GetDateTime(reader.GetOrdinal("letrehozas"));
        
        if (reader["modositas"] != DBNull.Value)
            info.Modositas = reader.GetDateTime(reader.GetOrdinal("modositas"));

        if (reader["utolso_megnyitas"] != DBNull.Value)
            info.UtolsoMegnyitas = reader.GetDateTime(reader.GetOrdinal("utolso_megnyitas"));

        return info;
    }

    /// <summary>
    /// Returns false with a message instead of throwing. The out parameter stays null on success.
    /// </summary>
    public bool CreateDatabase(string filePath, DbInfo dbInfo, out string errorMessage)
    {
        errorMessage = null;
        try
        {
            // Create directory if not exists
            var directory = Path.GetDirectoryName(filePath);
            // A bare file name has an empty directory part, so no directory is created in that
            // case.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Check if file exists
            if (File.Exists(filePath))
            {
                errorMessage = $"Az adatbázis fájl már létezik: {filePath}";
                return false;
            }



            var connectionString = $"Data Source={filePath};";
            using var connection = new DuckDBConnection(connectionString);
            connection.Open();

            // Initialize Schema (creates tables)
            EnsureSchema(connection);

            // Insert info
            using var command = connection.CreateCommand();
            command.CommandText = @"
                INSERT INTO db_info (
                    cegnev, megjegyzes, adoszam, cegjegyzekszam, szekhely, 
                    kapcsolattarto, email, telefonszam, ceg_ev, verzio
                ) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

            // A null property is sent as DBNull so the column is stored as NULL. The verzio
            // parameter below is always the literal "1.0", and later opens compare against that
            // value.
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Cegnev ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Megjegyzes ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Adoszam ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Cegjegyzekszam ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Szekhely ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Kapcsolattarto ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Email ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Telefonszam ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.CegEv ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter("1.0"));

            command.ExecuteNonQuery();
            return true;
        }
        catch (Exception ex)
        {
            // The using-declared connection belongs to the try block, so it is disposed before
            // this catch runs, which lets the half-built file be deleted. A failed delete is
            // ignored.
            errorMessage = ex.Message;
            // Cleanup if failed
            if (File.Exists(filePath))
            {
                try { File.Delete(filePath); } catch { }
            }
            return false;
        }
    }

    public bool UpdateDatabaseInfo(string connectionString, DbInfo dbInfo, out string errorMessage)
    {
        errorMessage = null;
        try
        {
            // Handle ConnectionString vs FilePath
            string finalConnectionString = connectionString;
            // A bare path must point to an existing file; otherwise the method returns false
            // before opening anything.
            if (!connectionString.Contains("Data Source", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(connectionString))
                {
                    errorMessage = "File not found";
                    return false;
                }
                finalConnectionString = $"Data Source={connectionString};";
            }

            // Unlike OpenConnection, this open applies no migrations and does not stamp
            // utolso_megnyitas.
            using var connection = new DuckDBConnection(finalConnectionString);
            connection.Open();

            using var command = connection.CreateCommand();
            command.CommandText = @"
                UPDATE db_info 
                SET cegnev = ?, megjegyzes = ?, adoszam = ?, cegjegyzekszam = ?, szekhely = ?,
                    kapcsolattarto = ?, email = ?, telefonszam = ?, ceg_ev = ?, modositas = ?
                WHERE 1=1"; // Always update the single row

            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Cegnev ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Megjegyzes ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Adoszam ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Cegjegyzekszam ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Szekhely ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Kapcsolattarto ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Email ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.Telefonszam ?? DBNull.Value));
            command.Parameters.Add(new DuckDBParameter((object?)dbInfo.CegEv ?? DBNull.Value));
            // modositas gets the local time of the update, while letrehozas and verzio are left
            // untouched.
            command.Parameters.Add(new DuckDBParameter(DateTime.Now));

            var rows = command.ExecuteNonQuery();
            // Zero affected rows means db_info has no row at all, which is reported as a failure
            // rather than inserting one.
            if (rows == 0)
            {
                errorMessage = "Update failed (no rows affected)";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Deletes all rows from eleven fixed auditxml tables, reusing one command in the listed order.
    /// No transaction is used: if one DELETE fails, the tables already emptied stay empty, the
    /// remaining ones are not touched, and the method logs to the console and returns false.
    /// </summary>
    public bool ClearAuditXmlData(System.Data.Common.DbConnection connection)
    {
        try
        {
            using var command = connection.CreateCommand();
            // List of all AuditXml tables that should be cleared before importing a new company/XML
            var tables = new[] 
            { 
                "auditxml_tetelek", 
                "auditxml_bizonylatok", 
                "auditxml_rogzitok", 
                "auditxml_partnerek", 
                "auditxml_szamlaszamok", 
                "auditxml_idoszakok", 
                "auditxml_naplok", 
                "auditxml_cegadatok",
                "auditxml_parameterek_szamlaszamok",
                "auditxml_ellenorzes",
                "auditxml_xmladatok"
            };

            foreach (var table in tables)
            {
                // Table names come only from the fixed array above, so the interpolated SQL never
                // contains caller input.
                command.CommandText = $"DELETE FROM {table}";
                command.ExecuteNonQuery();
            }
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error clearing tables: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs every embedded script whose version is above the one stored in db_info, in ascending
    /// version order. Each script is stamped right after it succeeds.
    /// </summary>
    private void ApplyMigrations(DuckDBConnection connection)
    {
        Version currentVersion = new Version(0, 0);
        try
        {
            using (var command = connection.CreateCommand())
            {
                // Check if table exists first
                command.CommandText = "SELECT count(*) FROM information_schema.tables WHERE table_name = 'db_info'";
                var result = command.ExecuteScalar();
                // With the table present but empty, ExecuteScalar gives null and the version stays
                // 0.0. An unparsable verzio value also leaves it at 0.0.
                if (result != null && Convert.ToInt32(result) > 0)
                {
                    command.CommandText = "SELECT verzio FROM db_info LIMIT 1";
                    var versionObj = command.ExecuteScalar();
                    if (versionObj != null && versionObj != DBNull.Value)
                    {
                        if (Version.TryParse(versionObj.ToString(), out var v))
                        {
                            currentVersion = v;
                        }
                    }
                }
            }
        }
        catch
        {
            // Ignore errors reading version (e.g. table doesn't exist yet), assume 0.0
        }

        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Migration scripts are embedded resources named
        // "NortaLio.Data.Migrations.v<version>.sql", e.g. "...v1.2.sql" gives Version 1.2. They
        // are sorted by parsed Version, not by name, so v1.10 runs after v1.9.
        var migrationFiles = assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("NortaLio.Data.Migrations.v") && n.EndsWith(".sql"))
            .OrderBy(n => {
                var vStr = n.Replace("NortaLio.Data.Migrations.v", "").Replace(".sql", "");
                // Version.TryParse needs at least major.minor, so a resource named "v1.sql" fails
                // to parse, sorts as 0.0, and is skipped by the loop below.
                return Version.TryParse(vStr, out var v) ? v : new Version(0, 0);
            })
            .ToList();

        foreach (var resourceName in migrationFiles)
        {
            var vStr = resourceName.Replace("NortaLio.Data.Migrations.v", "").Replace(".sql", "");
            if (!Version.TryParse(vStr, out var migrationVersion)) continue;

            // Example: a stored verzio of "1.1" with scripts v1.0, v1.1 and v1.2 runs only v1.2.
            if (migrationVersion > currentVersion)
            {
                try
                {
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        // A resource name that yields no stream is skipped silently and its
                        // version is not recorded.
                        if (stream == null) continue;
                        using (var reader = new StreamReader(stream))
                        {
                            var sqlCommand = reader.ReadToEnd();

                            using (var command = connection.CreateCommand())
                            {
                                command.CommandText = sqlCommand;
                                // The whole script text is sent as a single command, so one
                                // resource may hold several statements.
                                command.ExecuteNonQuery();
                                
                                // Update version after success
                                UpdateDbVersion(connection, migrationVersion.ToString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Scripts before the failing one stay applied and stamped, and the error names
                    // the resource that failed. OpenConnection and CreateDatabase both see this
                    // exception.
                    throw new Exception($"Failed migration {resourceName}: {ex.Message}", ex);
                }
            }
        }
    }

    /// <summary>
    /// Writes the version only when db_info already has a row, so on a fresh file nothing is
    /// recorded until a row is inserted.
    /// </summary>
    private void UpdateDbVersion(DuckDBConnection connection, string newVersion)
    {
         using (var command = connection.CreateCommand())
         {
             command.CommandText = "SELECT count(*) FROM db_info";
             var count = Convert.ToInt32(command.ExecuteScalar());
             
             if (count > 0)
             {
                 command.CommandText = "UPDATE db_info SET verzio = ?";
                 // The parameter is added to the same command after the count query, which had
                 // none, so this UPDATE binds exactly one value to every row.
                 command.Parameters.Add(new DuckDBParameter(newVersion));
                 command.ExecuteNonQuery();
             }
         }
    }
}
