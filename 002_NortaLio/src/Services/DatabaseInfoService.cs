/*
 * Builds a read-only information snapshot about the currently open database file for a details
 * view. The snapshot covers file attributes, runtime environment, application state flags, the
 * open company record, a few single-row tables, per-table counts, recent import history, masked
 * local subscription values and remote quota allocations. LoadSnapshotAsync is the only public
 * entry: it reads the path from the app settings, builds the sections that need no database, then
 * runs every query over one connection that is disposed before the network calls. It then derives
 * the summary metrics from the file, table and import sections. Database errors propagate to the
 * caller, while failures of the remote usage calls are swallowed so that a snapshot is still
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using EvraTia.Shared.Library.Services;
using NortaLio.Models;
using DuckDB.NET.Data;

namespace NortaLio.Services;

public sealed class DatabaseInfoService
{
    /// <summary>
    /// Used only by LoadSubscriptionAllocationsAsync for the two remote usage queries.
    /// </summary>
    private readonly RenbeToApiService _apiService;

    public DatabaseInfoService(RenbeToApiService apiService)
    {
        _apiService = apiService;
    }

    /// <summary>
    /// Throws InvalidOperationException when no database is open, before any file or settings
    /// access. Database work runs synchronously, so the only awaited step is the remote allocation
    /// load.
    /// </summary>
    public async Task<DatabaseInfoSnapshot> LoadSnapshotAsync()
    {
        var databasePath = AppSettings.Instance.OpenCompanyFilePath;
        if (string.IsNullOrWhiteSpace(databasePath))
        {
            throw new InvalidOperationException("Nincs megnyitott adatbázis.");
        }

        // Captured once so that the environment section's request time and the snapshot's
        // GeneratedAt show the same moment.
        var generatedAt = DateTime.Now;
        var settings = SettingsFileService.LoadSettings();

        var fileInfoItems = BuildFileInfoItems(databasePath);
        var environmentItems = BuildEnvironmentItems(settings, generatedAt);
        var diagnosticsItems = BuildDiagnosticsItems(settings);
        var openCompanyItems = BuildOpenCompanyItems();

        var dbInfoItems = new List<DatabaseInfoKeyValueItem>();
        var auditCompanyItems = new List<DatabaseInfoKeyValueItem>();
        var xmlMetadataItems = new List<DatabaseInfoKeyValueItem>();
        var validationItems = new List<DatabaseInfoKeyValueItem>();
        var tableStatistics = new List<DatabaseInfoTableStatisticItem>();
        var importHistory = new List<DatabaseInfoImportHistoryItem>();

        // All database reads share this one connection, and it is released before the network
        // calls so it is not held open while waiting on the API. An exception from any query here
        // ends the whole load; nothing in this block catches it.
        using (var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(databasePath))
        {
            tableStatistics = LoadTableStatistics(connection);
            dbInfoItems = LoadSingleRowItems(connection, "db_info");
            auditCompanyItems = LoadSingleRowItems(connection, "auditxml_cegadatok");
            xmlMetadataItems = LoadSingleRowItems(connection, "auditxml_xmladatok");
            validationItems = LoadSingleRowItems(connection, "auditxml_ellenorzes");
            importHistory = LoadImportHistory(connection);
        }

        var localSubscriptionItems = BuildLocalSubscriptionItems(settings);
        var subscriptionAllocations = await LoadSubscriptionAllocationsAsync().ConfigureAwait(false);

        // Runs last because it reads the already built file, table and import sections rather than
        // querying anything itself.
        var metrics = BuildMetrics(fileInfoItems, tableStatistics, importHistory);

        return new DatabaseInfoSnapshot
        {
            GeneratedAt = generatedAt,
            DatabasePath = databasePath,
            Metrics = metrics,
            FileInfoItems = fileInfoItems,
            EnvironmentItems = environmentItems,
            DiagnosticsItems = diagnosticsItems,
            OpenCompanyItems = openCompanyItems,
            DbInfoItems = dbInfoItems,
            AuditCompanyItems = auditCompanyItems,
            XmlMetadataItems = xmlMetadataItems,
            ValidationItems = validationItems,
            LocalSubscriptionItems = localSubscriptionItems,
            TableStatistics = tableStatistics,
            ImportHistory = importHistory,
            SubscriptionAllocations = subscriptionAllocations
        };
    }

    /// <summary>
    /// Derives the four headline tiles from sections that are already loaded; no list passed in is
    /// modified.
    /// </summary>
    private static List<DatabaseInfoMetricItem> BuildMetrics(
        IReadOnlyList<DatabaseInfoKeyValueItem> fileInfoItems,
        IReadOnlyList<DatabaseInfoTableStatisticItem> tableStatistics,
        IReadOnlyList<DatabaseInfoImportHistoryItem> importHistory)
    {
        var totalRows = tableStatistics.Sum(t => t.RowCount);
        // The sort key is FinishedAt, else StartedAt, else DateTime.MinValue, so a row with only a
        // start time still competes. For example, finished 10:00 beats started 11:00 with no
        // finish only if 10:00 is later, which it is not, so the started-only row wins. An empty
        // history gives null here and the tile shows "Nincs adat".
        var lastImport = importHistory
            .OrderByDescending(i => i.FinishedAt ?? i.StartedAt ?? DateTime.MinValue)
            .FirstOrDefault();

        // These lookups depend on the exact label text written in BuildFileInfoItems. If a label
        // there changes, the tile silently falls back to "-" and an empty secondary value.
        var databaseSizeValue = fileInfoItems.FirstOrDefault(i => i.Label == "Fájlméret")?.Value ?? "-";
        var databaseSizeBytes = fileInfoItems.FirstOrDefault(i => i.Label == "Fájlméret byte-ban")?.Value ?? string.Empty;
        var lastImportValue = lastImport?.FinishedAt?.ToString("yyyy.MM.dd. HH:mm")
            ?? lastImport?.StartedAt?.ToString("yyyy.MM.dd. HH:mm")
            ?? "Nincs adat";

        return
        [
            new DatabaseInfoMetricItem
            {
                Icon = "🗂\uFE0F",
                Title = "Adatbázis méret",
                Value = databaseSizeValue,
                SecondaryValue = string.IsNullOrWhiteSpace(databaseSizeBytes) ? string.Empty : $"{databaseSizeBytes} byte",
                Hint = "A megnyitott fájl fizikai mérete"
            },
            new DatabaseInfoMetricItem
            {
                Icon = "🧱",
                Title = "Táblák száma",
                Value = tableStatistics.Count.ToString("N0", CultureInfo.CurrentCulture),
                Hint = "A fő sémában található bázistáblák"
            },
            new DatabaseInfoMetricItem
            {
                Icon = "📊",
                Title = "Rekordok összesen",
                Value = totalRows.ToString("N0", CultureInfo.CurrentCulture),
                Hint = "Az összes megszámolt tábla sora együtt"
            },
            new DatabaseInfoMetricItem
            {
                Icon = "⏱\uFE0F",
                Title = "Utolsó import",
                Value = lastImportValue,
                Hint = "Az utolsó ismert import időpontja"
            }
        ];
    }

    /// <summary>
    /// Name and DirectoryName are derived from the path string even when the file does not exist.
    /// Only size, modification time and read-only state depend on Exists, and each of these falls
    /// back to a placeholder.
    /// </summary>
    private static List<DatabaseInfoKeyValueItem> BuildFileInfoItems(string databasePath)
    {
        var fileInfo = new FileInfo(databasePath);

        return
        [
            CreatePair("Adatbázis helye", databasePath),
            CreatePair("Fájl neve", fileInfo.Name),
            CreatePair("Fájlméret", fileInfo.Exists ? FormatBytesCompact(fileInfo.Length) : "A fájl nem található"),
            CreatePair("Fájlméret byte-ban", fileInfo.Exists ? FormatByteCount(fileInfo.Length) : "-"),
            CreatePair("Utolsó módosítás", fileInfo.Exists ? fileInfo.LastWriteTime.ToString("yyyy.MM.dd. HH:mm:ss") : "-"),
            CreatePair("Csak olvasható", fileInfo.Exists && fileInfo.IsReadOnly ? "Igen" : "Nem"),
            CreatePair("Könyvtár", fileInfo.DirectoryName ?? "-")
        ];
    }

    /// <summary>
    /// The version comes from the informational version with everything from '+' on removed, so
    /// "2.1.0+abc123" becomes "2.1.0". Split always yields at least one element, so the index is
    /// safe. Without that attribute it uses the first three parts of the assembly version, and
    /// "ismeretlen" as the last resort.
    /// </summary>
    private static List<DatabaseInfoKeyValueItem> BuildEnvironmentItems(UserSettings settings, DateTime generatedAt)
    {
        var assembly = typeof(App).Assembly;
        var productVersion = assembly
            .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion?.Split('+')[0]
            ?? assembly.GetName().Version?.ToString(3) ?? "ismeretlen";

        return
        [
            CreatePair("Lekérés időpontja", generatedAt.ToString("yyyy.MM.dd. HH:mm:ss")),
            CreatePair("Alkalmazás verzió", productVersion),
            CreatePair(".NET verzió", RuntimeInformation.FrameworkDescription),
            CreatePair("Operációs rendszer", RuntimeInformation.OSDescription),
            CreatePair("Architektúra", RuntimeInformation.OSArchitecture.ToString()),
            CreatePair("Eszköz neve", Environment.MachineName),
            CreatePair("Windows felhasználó", Environment.UserName),
            CreatePair("Beállításfájl", SettingsFileService.CurrentSettingsFilePath),
            CreatePair("Adatbázis típus", settings.DatabaseType),
            CreatePair("Adatbázis könyvtár", settings.DuckDbDirectory)
        ];
    }

    /// <summary>
    /// Reads the AppSettings singleton at call time, so the values reflect the state at the moment
    /// the snapshot is taken. The server check time is stored in UTC and converted to local time
    /// for display.
    /// </summary>
    private static List<DatabaseInfoKeyValueItem> BuildDiagnosticsItems(UserSettings settings)
    {
        return
        [
            CreatePair("Van nyitott cég", AppSettings.Instance.HasOpenCompany ? "Igen" : "Nem"),
            CreatePair("Hozzáférés rendben", AppSettings.Instance.HasValidAccess ? "Igen" : "Nem"),
            CreatePair("Offline mód", AppSettings.Instance.IsOfflineMode ? "Igen" : "Nem"),
            CreatePair("Offline napok hátra", AppSettings.Instance.OfflineDaysRemaining.ToString(CultureInfo.CurrentCulture)),
            CreatePair("Frissítési csatorna", AppSettings.Instance.UpdateChannel),
            CreatePair("MNB szinkron kezdete", AppSettings.Instance.MnbSyncFromDate?.ToString("yyyy.MM.dd.") ?? "Automatikus"),
            CreatePair("MNB szinkron vége", AppSettings.Instance.MnbSyncToDate?.ToString("yyyy.MM.dd.") ?? "Automatikus"),
            CreatePair("Utolsó sikeres szerverellenőrzés", settings.LastSuccessfulServerCheckUtc?.ToLocalTime().ToString("yyyy.MM.dd. HH:mm:ss") ?? "Nincs adat")
        ];
    }

    /// <summary>
    /// An empty list, not placeholder rows, signals that no company info is loaded. Null or blank
    /// fields below become "-" through CreatePair.
    /// </summary>
    private static List<DatabaseInfoKeyValueItem> BuildOpenCompanyItems()
    {
        var info = AppSettings.Instance.OpenCompanyInfo;
        if (info == null)
        {
            return [];
        }

        return
        [
            CreatePair("Cégnév", info.Cegnev),
            CreatePair("Megjegyzés", info.Megjegyzes),
            CreatePair("Adószám", info.Adoszam),
            CreatePair("Cégjegyzékszám", info.Cegjegyzekszam),
            CreatePair("Székhely", info.Szekhely),
            CreatePair("Kapcsolattartó", info.Kapcsolattarto),
            CreatePair("E-mail", info.Email),
            CreatePair("Telefonszám", info.Telefonszam),
            CreatePair("Cégév", info.CegEv),
            CreatePair("Létrehozás", info.Letrehozas?.ToString("yyyy.MM.dd. HH:mm:ss") ?? "-"),
            CreatePair("Módosítás", info.Modositas?.ToString("yyyy.MM.dd. HH:mm:ss") ?? "-"),
            CreatePair("Utolsó megnyitás", info.UtolsoMegnyitas?.ToString("yyyy.MM.dd. HH:mm:ss") ?? "-"),
            CreatePair("DB verzió", info.Verzio)
        ];
    }

    /// <summary>
    /// Token and license key values pass through Mask so that only a short prefix and suffix are
    /// shown. Absent numeric identifiers become "-".
    /// </summary>
    private static List<DatabaseInfoKeyValueItem> BuildLocalSubscriptionItems(UserSettings settings)
    {
        return
        [
            CreatePair("Eszköz token", Mask(settings.RenbeToDeviceToken)),
            CreatePair("Tenant azonosító", settings.RenbeToTenantId?.ToString(CultureInfo.CurrentCulture) ?? "-"),
            CreatePair("Seat azonosító", settings.RenbeToSeatId?.ToString(CultureInfo.CurrentCulture) ?? "-"),
            CreatePair("Hozzárendelt licenckulcs", Mask(settings.RenbeToAssignedLicenseKey)),
            CreatePair("Licenctípus", settings.RenbeToLicenseType ?? "-"),
            CreatePair("Érvényes eddig", settings.RenbeToValidUntil ?? "-"),
            CreatePair("Eszköznév", settings.RenbeToDeviceName ?? "-"),
            CreatePair("Régi licenckulcs", Mask(settings.LicenseKey))
        ];
    }

    /// <summary>
    /// Returns an empty list in offline mode without contacting the API. Each source sits in its
    /// own try block, so a failure in one still keeps the other's rows. Cégjelző rows are always
    /// added before OpenAI rows. A result that is not successful, or that has a null Data, Quota or
    /// Allocations, adds nothing, and missing optional strings are stored as empty.
    /// </summary>
    private async Task<List<DatabaseInfoSubscriptionAllocationItem>> LoadSubscriptionAllocationsAsync()
    {
        var allocations = new List<DatabaseInfoSubscriptionAllocationItem>();

        if (AppSettings.Instance.IsOfflineMode)
        {
            return allocations;
        }

        try
        {
            var cegjelzoResult = await _apiService.GetCegjelzoUsageAsync().ConfigureAwait(false);
            if (cegjelzoResult?.Success == true)
            {
                if (cegjelzoResult.Data?.Quota?.Allocations is { } cegjelzoAllocations)
                {
                    allocations.AddRange(cegjelzoAllocations.Select(a => new DatabaseInfoSubscriptionAllocationItem
                    {
                        Source = "Cégjelző",
                        ServiceName = a.ServiceName,
                        BillingCycle = a.BillingCycle,
                        OrderNumber = a.OrderNumber ?? string.Empty,
                        Total = a.Total,
                        Used = a.Used,
                        Remaining = a.Remaining,
                        ResetAt = a.NextResetAt ?? string.Empty,
                        ExpiresAt = a.ExpiresAt ?? string.Empty
                    }));
                }
            }
        }
        catch
        {
        }

        // Independent of the block above: it runs even if the Cégjelző call threw.
        try
        {
            var openAiResult = await _apiService.GetOpenAiUsageAsync().ConfigureAwait(false);
            if (openAiResult?.Success == true)
            {
                if (openAiResult.Data?.Quota?.Allocations is { } openAiAllocations)
                {
                    allocations.AddRange(openAiAllocations.Select(a => new DatabaseInfoSubscriptionAllocationItem
                    {
                        Source = "OpenAI",
                        ServiceName = a.ServiceName,
                        BillingCycle = a.BillingCycle,
                        OrderNumber = a.OrderNumber ?? string.Empty,
                        Total = a.Total,
                        Used = a.Used,
                        Remaining = a.Remaining,
                        ResetAt = a.NextResetAt ?? string.Empty,
                        ExpiresAt = a.ExpiresAt ?? string.Empty
                    }));
                }
            }
        }
        catch
        {
        }

        return allocations;
    }

    /// <summary>
    /// Lists base tables of the main schema alphabetically, then runs two queries per table (row
    /// count and column count), so N tables cost 2N+1 commands. All names are read, and the reader
    /// closed, before any per-table command runs, so no reader is open on the connection while the
    /// next command executes.
    /// </summary>
    private static List<DatabaseInfoTableStatisticItem> LoadTableStatistics(DbConnection connection)
    {
        using var tablesCommand = connection.CreateCommand();
        tablesCommand.CommandText = @"
            SELECT table_name
            FROM information_schema.tables
            WHERE table_schema = 'main' AND table_type = 'BASE TABLE'
            ORDER BY table_name";

        var tableNames = new List<string>();
        using (var reader = tablesCommand.ExecuteReader())
        {
            while (reader.Read())
            {
                tableNames.Add(reader.GetString(0));
            }
        }

        var result = new List<DatabaseInfoTableStatisticItem>(tableNames.Count);
        foreach (var tableName in tableNames)
        {
            long rowCount = 0;
            int columnCount = 0;

            using (var rowCommand = connection.CreateCommand())
            {
                // A table name cannot be bound as a parameter, so it is quoted with
                // QuoteIdentifier instead.
                rowCommand.CommandText = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)}";
                var rowCountObj = rowCommand.ExecuteScalar();
                // Convert accepts whichever integral type the provider returns for COUNT(*). A
                // null or DBNull result counts as zero.
                rowCount = rowCountObj == null || rowCountObj == DBNull.Value
                    ? 0
                    : Convert.ToInt64(rowCountObj, CultureInfo.InvariantCulture);
            }

            using (var columnCommand = connection.CreateCommand())
            {
                // Here the name is a value in a WHERE clause, so it is bound as a positional
                // parameter rather than quoted.
                columnCommand.CommandText = @"
                    SELECT COUNT(*)
                    FROM information_schema.columns
                    WHERE table_schema = 'main' AND table_name = ?";
                var parameter = columnCommand.CreateParameter();
                parameter.Value = tableName;
                columnCommand.Parameters.Add(parameter);

                var columnCountObj = columnCommand.ExecuteScalar();
                columnCount = columnCountObj == null || columnCountObj == DBNull.Value
                    ? 0
                    : Convert.ToInt32(columnCountObj, CultureInfo.InvariantCulture);
            }

            result.Add(new DatabaseInfoTableStatisticItem
            {
                TableName = tableName,
                ObjectType = "Tábla",
                ColumnCount = columnCount,
                RowCount = rowCount
            });
        }

        return result;
    }

    /// <summary>
    /// Turns the first row of a table into label/value pairs, one per column in column order. A
    /// missing table and an empty table both give an empty list. With no ORDER BY, a table holding
    /// several rows yields whichever row the engine returns first.
    /// </summary>
    private static List<DatabaseInfoKeyValueItem> LoadSingleRowItems(DbConnection connection, string tableName)
    {
        if (!TableExists(connection, tableName))
        {
            return [];
        }

        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT * FROM {QuoteIdentifier(tableName)} LIMIT 1";

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return [];
        }

        var items = new List<DatabaseInfoKeyValueItem>(reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var columnName = PrettyName(reader.GetName(i));
            // SQL NULL shows as "-"; any other value is formatted by its runtime type in
            // FormatValue.
            var value = reader.IsDBNull(i) ? "-" : FormatValue(reader.GetValue(i));
            items.Add(CreatePair(columnName, value));
        }

        return items;
    }

    /// <summary>
    /// Returns at most the 20 most recent loads, ordered by finish time or, when that is null, by
    /// start time. This matches the key BuildMetrics later uses to pick the latest import. Columns
    /// are read by position, so the SELECT list order must match the reader indexes below.
    /// </summary>
    private static List<DatabaseInfoImportHistoryItem> LoadImportHistory(DbConnection connection)
    {
        if (!TableExists(connection, "auditxml_betoltesek"))
        {
            return [];
        }

        using var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT statusz, betoltes_inditasa, betoltes_befejezese, fájlnev, uzenet
            FROM auditxml_betoltesek
            ORDER BY COALESCE(betoltes_befejezese, betoltes_inditasa) DESC
            LIMIT 20";

        using var reader = command.ExecuteReader();
        var items = new List<DatabaseInfoImportHistoryItem>();
        while (reader.Read())
        {
            items.Add(new DatabaseInfoImportHistoryItem
            {
                Status = reader.IsDBNull(0) ? string.Empty : reader.GetValue(0)?.ToString() ?? string.Empty,
                StartedAt = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                FinishedAt = reader.IsDBNull(2) ? null : reader.GetDateTime(2),
                SourceFile = reader.IsDBNull(3) ? string.Empty : reader.GetValue(3)?.ToString() ?? string.Empty,
                ErrorMessage = reader.IsDBNull(4) ? string.Empty : reader.GetValue(4)?.ToString() ?? string.Empty
            });
        }

        return items;
    }

    /// <summary>
    /// Only the main schema is checked, which matches the schema LoadTableStatistics lists. A count
    /// above zero means the table exists.
    /// </summary>
    private static bool TableExists(DbConnection connection, string tableName)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"
            SELECT COUNT(*)
            FROM information_schema.tables
            WHERE table_schema = 'main' AND table_name = ?";

        var parameter = command.CreateParameter();
        parameter.Value = tableName;
        command.Parameters.Add(parameter);

        var result = command.ExecuteScalar();
        return result != null && result != DBNull.Value && Convert.ToInt32(result, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Every displayed value passes through here, so a null, empty or whitespace value is always
    /// shown as "-" and never as a blank cell.
    /// </summary>
    private static DatabaseInfoKeyValueItem CreatePair(string label, string value)
    {
        return new DatabaseInfoKeyValueItem
        {
            Label = label,
            Value = string.IsNullOrWhiteSpace(value) ? "-" : value
        };
    }

    /// <summary>
    /// Replaces underscores with spaces and title-cases the words, so "betoltes_inditasa" becomes
    /// "Betoltes Inditasa". Runs of underscores collapse because empty parts are dropped. A name
    /// made only of underscores yields empty text and is returned unchanged.
    /// </summary>
    private static string PrettyName(string columnName)
    {
        var prettyText = string.Join(' ', columnName.Split('_', StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrEmpty(prettyText)
            ? columnName
            : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(prettyText);
    }

    /// <summary>
    /// Dates use a fixed pattern, and fractional numbers get two decimals with current-culture
    /// grouping. Int and long get grouping without decimals, and bools become "Igen" or "Nem". Any
    /// other type, including other integer widths, falls through to ToString.
    /// </summary>
    private static string FormatValue(object value)
    {
        return value switch
        {
            DateTime dateTime => dateTime.ToString("yyyy.MM.dd. HH:mm:ss"),
            decimal decimalValue => decimalValue.ToString("N2", CultureInfo.CurrentCulture),
            double doubleValue => doubleValue.ToString("N2", CultureInfo.CurrentCulture),
            float floatValue => floatValue.ToString("N2", CultureInfo.CurrentCulture),
            int intValue => intValue.ToString("N0", CultureInfo.CurrentCulture),
            long longValue => longValue.ToString("N0", CultureInfo.CurrentCulture),
            bool boolValue => boolValue ? "Igen" : "Nem",
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the largest suffix is reached. For
    /// example, 1536 gives 1.5 and prints "1.50 KB". Sizes of 1024 TB or more stay in TB rather
    /// than overflowing the suffix array.
    /// </summary>
    private static string FormatBytesCompact(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var suffixIndex = 0;

        while (size >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            size /= 1024;
            suffixIndex++;
        }

        // Interpolation formats with the current culture, so the decimal separator follows the
        // user's locale.
        return $"{size:N2} {suffixes[suffixIndex]}";
    }

    private static string FormatByteCount(long bytes)
    {
        return bytes.ToString("N0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote, so a"b becomes "a""b". The
    /// result can then be inserted into SQL text as an identifier.
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        return "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Null or whitespace gives "-". Eight characters or fewer are fully hidden with the same
    /// number of asterisks. Longer values keep only four characters at each end, so "ABCD1234WXYZ"
    /// becomes "ABCD…WXYZ". Surrounding whitespace is trimmed before measuring.
    /// </summary>
    private static string Mask(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        var trimmed = value.Trim();
        if (trimmed.Length <= 8)
        {
            return new string('*', trimmed.Length);
        }

        return trimmed[..4] + "…" + trimmed[^4..];
    }
}
