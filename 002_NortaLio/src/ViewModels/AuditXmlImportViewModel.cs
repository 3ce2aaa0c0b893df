/*
 * Backs a WPF window that imports an AuditXML file into a DuckDB company database, shows what has
 * been loaded so far, and can copy the imported company details into the db_info table. The
 * constructor opens one connection through the database service and keeps it in _connection. It
 * then fills the company info, the imported XML company row and the import log from that
 * connection, and the connection stays open until Cleanup closes it. RunImportAsync clears earlier
 * AuditXML data, writes an in-progress log row, and hands the file to the import service with a
 * progress callback. It then records success or failure and reloads the views. The copy command is
 * enabled only while a connection exists, XML data is present and no import runs, and the
 * generated change hooks at the end re-evaluate that whenever those properties change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.Services.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace NortaLio.ViewModels
{
    public partial class AuditXmlImportViewModel : ObservableObject
    {
        /// <summary>
        /// Used to open the connection and to clear earlier AuditXML data before a new import.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        /// <summary>
        /// Database file this window works on, also compared case-insensitively with the open
        /// company path in AppSettings to decide whether the shared company info must be refreshed.
        /// </summary>
        private readonly string _databaseFilePath;
        /// <summary>
        /// The one connection shared by every loader and command; it is null if opening failed or
        /// after Cleanup, and each method checks for null before using it.
        /// </summary>
        private DbConnection? _connection;

        /// <summary>
        /// First row of db_info, or null while that table has no row or loading failed.
        /// </summary>
        [ObservableProperty]
        private DbInfo? _dbInfo;

        /// <summary>
        /// First row of auditxml_cegadatok; null before any import has been read and after
        /// PrepareForImport.
        /// </summary>
        [ObservableProperty]
        private AuditXmlCegadatok? _xmlCegadatok;

        /// <summary>
        /// Import log shown newest first; LoadBetoltesek clears and refills this same instance
        /// rather than replacing it.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AuditXmlBetoltes> _betoltesek = new();

        /// <summary>
        /// Progress log that RunImportAsync appends to step by step and PrepareForImport empties.
        /// </summary>
        [ObservableProperty]
        private string _progressText = string.Empty;

        /// <summary>
        /// True for the whole run of RunImportAsync; while set, the copy command is disabled.
        /// </summary>
        [ObservableProperty]
        private bool _isImporting;

        /// <summary>
        /// File chosen for import; reset to empty after a successful import but kept after a
        /// failure, where its file name is used to find the log row to mark as failed.
        /// </summary>
        [ObservableProperty]
        private string _selectedFilePath = string.Empty;

        /// <summary>
        /// True only when a row was actually read from auditxml_cegadatok, false when the table is
        /// empty or missing.
        /// </summary>
        [ObservableProperty]
        private bool _hasXmlData;

        /// <summary>
        /// Loading happens inside the constructor, so creating the view model opens the database
        /// connection; the owner is expected to call Cleanup to release it.
        /// </summary>
        public AuditXmlImportViewModel(IDatabaseService databaseService, string databaseFilePath)
        {
            _databaseService = databaseService;
            _databaseFilePath = databaseFilePath;
            
            LoadData();
        }

        /// <summary>
        /// Betölti az összes szükséges adatot
        /// </summary>
        private void LoadData()
        {
            // Any failure while opening or loading ends in an error dialog instead of an
            // exception, so construction still completes, possibly with _connection set but some
            // data unloaded.
            try
            {
                _connection = _databaseService.OpenConnection(_databaseFilePath);
                // LoadDbInfo has no catch of its own, so a failing db_info query lands here and
                // skips the two loads that follow.
                LoadDbInfo();
                LoadXmlCegadatok();
                LoadBetoltesek();
            }
            catch (System.Exception ex)
            {
                Dialog.Error($"Hiba az adatok betöltésekor: {ex.Message}", "Hiba");
            }
        }

        /// <summary>
        /// Meghatározza, hogy mikor lehet végrehajtani a cégadatok átmásolását
        /// </summary>
        private bool CanCopyXmlCegadatokToDbInfo()
        {
            // The same conditions are checked again inside the command, since the command can also
            // run without going through this check.
            return _connection != null && XmlCegadatok != null && HasXmlData && !IsImporting;
        }

        /// <summary>
        /// Átmásolja a cégadatokat az XML-ből a db_info táblába
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCopyXmlCegadatokToDbInfo))]
        private void CopyXmlCegadatokToDbInfo()
        {
            // Guards a direct invocation even when CanExecute would have disabled the command.
            if (_connection == null || XmlCegadatok == null)
                return;

            // Declining the confirmation leaves both the database and the in-memory data
            // unchanged.
            if (!Dialog.Confirm(
                "A betöltött AuditXML cégadatok felülírják a jelenlegi cégadatokat. Folytatja?",
                "Megerősítés"))
            {
                return;
            }

            try
            {
                // The address string is built once so the database row and the in-memory DbInfo
                // get the same value.
                var szekhely = BuildSzekhely(XmlCegadatok);
                using var updateCmd = _connection.CreateCommand();
                // The positional ? placeholders are bound in the order of the Parameters.Add calls
                // below, so that order must follow the SET column order. WHERE 1=1 updates every
                // row of db_info, while the loaders only ever read the first one.
                updateCmd.CommandText = @"
                UPDATE db_info
                SET cegnev = ?,
                    adoszam = ?,
                    szekhely = ?,
                    kapcsolattarto = ?,
                    telefonszam = ?,
                    modositas = ?
                WHERE 1=1";

                updateCmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(XmlCegadatok.Nev));
                updateCmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(XmlCegadatok.Adoszam));
                updateCmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(szekhely));
                updateCmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(XmlCegadatok.Kapcsolattarto));
                updateCmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(XmlCegadatok.Telefonszam));
                updateCmd.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(System.DateTime.Now));

                // If this throws, the catch below reports it before DbInfo or AppSettings have
                // been touched.
                updateCmd.ExecuteNonQuery();

                // Frissítjük a DbInfo objektumot is, ha létezik
                if (DbInfo != null)
                {
                    DbInfo.Cegnev = XmlCegadatok.Nev;
                    DbInfo.Adoszam = XmlCegadatok.Adoszam;
                    DbInfo.Szekhely = szekhely;
                    DbInfo.Kapcsolattarto = XmlCegadatok.Kapcsolattarto;
                    DbInfo.Telefonszam = XmlCegadatok.Telefonszam;
                    DbInfo.Modositas = System.DateTime.Now;
                    // The properties are set on the existing object, so the change is raised for
                    // DbInfo itself to make bindings read it again.
                    OnPropertyChanged(nameof(DbInfo));
                }

                // Ha az AppSettings-ben tárolva van DbInfo, azt is frissítjük
                if (AppSettings.Instance.HasOpenCompany &&
                    string.Equals(AppSettings.Instance.OpenCompanyFilePath, _databaseFilePath, System.StringComparison.OrdinalIgnoreCase))
                {
                    // This runs only when the company open in AppSettings is this same file. It
                    // stores the same DbInfo reference, which is still null if db_info had no row
                    // when loading.
                    AppSettings.Instance.OpenCompanyInfo = DbInfo;
                }

                Dialog.Info("A cégadatok frissítése sikeres.", "Siker");
            }
            catch (System.Exception ex)
            {
                // Shown for errors from either the update or the refresh steps.
                Dialog.Error($"Hiba történt a cégadatok frissítésekor:\n\n{ex.Message}", "Hiba");
            }
        }

        /// <summary>
        /// Joins only the non-blank address fields. For example, Irszam "1234", Telepules "Town",
        /// KozterNev "Main", KozterJell "utca", Hazszam "5" and Emelet "2" give "1234 Town, Main
        /// utca 5, 2. emelet". If every field is blank, the result is an empty string.
        /// </summary>
        private static string BuildSzekhely(AuditXmlCegadatok xml)
        {
            var parts = new List<string>();

            // Postal code and town are joined with spaces into the first group.
            var cityParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(xml.Irszam)) cityParts.Add(xml.Irszam);
            if (!string.IsNullOrWhiteSpace(xml.Telepules)) cityParts.Add(xml.Telepules);

            // Street name, street type and house number form the second group, also joined with
            // spaces.
            var streetParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(xml.KozterNev)) streetParts.Add(xml.KozterNev);
            if (!string.IsNullOrWhiteSpace(xml.KozterJell)) streetParts.Add(xml.KozterJell);
            if (!string.IsNullOrWhiteSpace(xml.Hazszam)) streetParts.Add(xml.Hazszam);

            // A group is added only if it has at least one part, so no empty segments or stray ",
            // " separators appear.
            if (cityParts.Count > 0)
                parts.Add(string.Join(" ", cityParts));
            if (streetParts.Count > 0)
                parts.Add(string.Join(" ", streetParts));

            // Building, staircase, floor and door each follow as their own comma-separated segment
            // with a fixed suffix.
            if (!string.IsNullOrWhiteSpace(xml.Epulet)) parts.Add($"{xml.Epulet} ép.");
            if (!string.IsNullOrWhiteSpace(xml.Lepcsohaz)) parts.Add($"{xml.Lepcsohaz} lh.");
            if (!string.IsNullOrWhiteSpace(xml.Emelet)) parts.Add($"{xml.Emelet}. emelet");
            if (!string.IsNullOrWhiteSpace(xml.Ajto)) parts.Add($"{xml.Ajto} ajtó");

            return string.Join(", ", parts);
        }

        /// <summary>
        /// Has no try/catch, so a missing table or query error goes up to the caller. If there is
        /// no row, DbInfo keeps its previous value.
        /// </summary>
        private void LoadDbInfo()
        {
            if (_connection == null) return;

            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT * FROM db_info LIMIT 1";
            
            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                // A NULL column comes back as DBNull, whose ToString gives an empty string, so
                // NULLs become empty strings here. Modositas is not read and keeps its default.
                DbInfo = new DbInfo
                {
                    Cegnev = reader["cegnev"]?.ToString() ?? string.Empty,
                    Adoszam = reader["adoszam"]?.ToString() ?? string.Empty,
                    Cegjegyzekszam = reader["cegjegyzekszam"]?.ToString() ?? string.Empty,
                    Szekhely = reader["szekhely"]?.ToString() ?? string.Empty,
                    Kapcsolattarto = reader["kapcsolattarto"]?.ToString() ?? string.Empty,
                    Email = reader["email"]?.ToString() ?? string.Empty,
                    Telefonszam = reader["telefonszam"]?.ToString() ?? string.Empty,
                    CegEv = reader["ceg_ev"]?.ToString() ?? string.Empty,
                    Verzio = reader["verzio"]?.ToString() ?? string.Empty
                };
            }
        }

        /// <summary>
        /// Unlike LoadDbInfo, this swallows every query error, because the AuditXML tables may not
        /// exist before the first import.
        /// </summary>
        private void LoadXmlCegadatok()
        {
            if (_connection == null) return;

            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT * FROM auditxml_cegadatok LIMIT 1";
            
            try
            {
                using var reader = command.ExecuteReader();
                if (reader.Read())
                {
                    // The date columns are compared with DBNull before GetDateTime, because
                    // reading a NULL with GetDateTime throws. The other columns fall back to empty
                    // strings.
                    XmlCegadatok = new AuditXmlCegadatok
                    {
                        Nev = reader["nev"]?.ToString() ?? string.Empty,
                        Adoszam = reader["adoszam"]?.ToString() ?? string.Empty,
                        KezdoDatum = reader["kezdo_datum"] != System.DBNull.Value ? reader.GetDateTime(reader.GetOrdinal("kezdo_datum")) : (System.DateTime?)null,
                        VegsoDatum = reader["vegso_datum"] != System.DBNull.Value ? reader.GetDateTime(reader.GetOrdinal("vegso_datum")) : (System.DateTime?)null,
                        Penznem = reader["penznem"]?.ToString() ?? string.Empty,
                        PenzEgyseg = reader["penz_egyseg"]?.ToString() ?? string.Empty,
                        Orszag = reader["orszag"]?.ToString() ?? string.Empty,
                        Telepules = reader["telepules"]?.ToString() ?? string.Empty,
                        Irszam = reader["irszam"]?.ToString() ?? string.Empty,
                        KozterNev = reader["kozter_nev"]?.ToString() ?? string.Empty,
                        KozterJell = reader["kozter_jell"]?.ToString() ?? string.Empty,
                        Hazszam = reader["hazszam"]?.ToString() ?? string.Empty,
                        Epulet = reader["epulet"]?.ToString() ?? string.Empty,
                        Lepcsohaz = reader["lepcsohaz"]?.ToString() ?? string.Empty,
                        Emelet = reader["emelet"]?.ToString() ?? string.Empty,
                        Ajto = reader["ajto"]?.ToString() ?? string.Empty,
                        Kapcsolattarto = reader["kapcsolattarto"]?.ToString() ?? string.Empty,
                        Telefonszam = reader["telefonszam"]?.ToString() ?? string.Empty
                    };
                    // Setting this raises OnHasXmlDataChanged, which re-evaluates whether copying
                    // is allowed.
                    HasXmlData = true;
                }
                else
                {
                    // XmlCegadatok is not cleared here, so an earlier value survives an empty
                    // table.
                    HasXmlData = false;
                }
            }
            catch
            {
                // A tábla még nem létezik
                HasXmlData = false;
            }
        }

        /// <summary>
        /// The list is emptied before querying, so a failing query leaves an empty log rather than
        /// stale rows.
        /// </summary>
        private void LoadBetoltesek()
        {
            if (_connection == null) return;

            Betoltesek.Clear();
            
            using var command = _connection.CreateCommand();
            // Sorted descending by start time so the most recent import appears first.
            command.CommandText = "SELECT * FROM auditxml_betoltesek ORDER BY betoltes_inditasa DESC";
            
            try
            {
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Reading id with GetInt32 throws on NULL or a non-integer value. Any
                    // exception while reading stops the loop, and the rows added so far remain.
                    var betoltes = new AuditXmlBetoltes
                    {
                        Id = reader.GetInt32(reader.GetOrdinal("id")),
                        BetoltesInditasa = reader["betoltes_inditasa"] != System.DBNull.Value 
                            ? reader.GetDateTime(reader.GetOrdinal("betoltes_inditasa")) 
                            : (System.DateTime?)null,
                        BetoltesBefejezese = reader["betoltes_befejezese"] != System.DBNull.Value 
                            ? reader.GetDateTime(reader.GetOrdinal("betoltes_befejezese")) 
                            : (System.DateTime?)null,
                        Fajlnev = reader["fájlnev"]?.ToString() ?? string.Empty,
                        Statusz = reader["statusz"]?.ToString() ?? string.Empty,
                        Uzenet = reader["uzenet"]?.ToString() ?? string.Empty
                    };
                    Betoltesek.Add(betoltes);
                }
            }
            catch
            {
                // A tábla még nem létezik
            }
        }

        /// <summary>
        /// Elindítja az XML betöltését
        /// </summary>
        [RelayCommand]
        private async Task StartImport()
        {
            // Wrapper that gives the UI a generated async command while RunImportAsync stays
            // callable directly.
            await RunImportAsync();
        }

        /// <summary>
        /// Betölti az XML adatokat az adatbázisba
        /// </summary>
        public async Task RunImportAsync()
        {
            // Both an empty path and a missing file stop here before anything is changed in the
            // database.
            if (string.IsNullOrEmpty(SelectedFilePath) || !File.Exists(SelectedFilePath))
            {
                Dialog.Warning("Kérem válasszon egy érvényes XML fájlt!", "Figyelmeztetés");
                return;
            }

            if (_connection == null)
            {
                Dialog.Error("Nincs aktív adatbázis kapcsolat!", "Hiba");
                return;
            }

            // Set before any work so the copy command is disabled for the whole import; the
            // finally block always clears it.
            IsImporting = true;
            ProgressText = "Előző adatok törlése...\n";

            try
            {
                // Először mindent ürítünk
                try
                {
                    // Old AuditXML data is removed first. A false result or an exception aborts
                    // the import before any log row is written.
                    if (!_databaseService.ClearAuditXmlData(_connection))
                    {
                        Dialog.Error("Hiba történt a korábbi adatok törlésekor!", "Hiba");
                        IsImporting = false;
                        return;
                    }
                }
                catch (System.Exception clearEx)
                {
                    Dialog.Error($"Hiba történt a korábbi adatok törlésekor!\n\nRészletek: {clearEx.Message}\n\nStackTrace:\n{clearEx.StackTrace}", "Hiba");
                    IsImporting = false;
                    return;
                }

                // Betöltés kezdésének mentése
                int betoltesId;
                // The log row is created with status Folyamatban. RETURNING id gives back its
                // sequence-assigned key, which the success path uses to update exactly this row.
                using (var cmdInsert = _connection.CreateCommand())
                {
                    cmdInsert.CommandText = @"
                    INSERT INTO auditxml_betoltesek (id, betoltes_inditasa, fájlnev, statusz, uzenet)
                    VALUES (nextval('seq_auditxml_betoltesek'), ?, ?, ?, ?)
                    RETURNING id";
                    cmdInsert.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(System.DateTime.Now));
                    cmdInsert.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(Path.GetFileName(SelectedFilePath)));
                    cmdInsert.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter("Folyamatban"));
                    cmdInsert.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(""));
                    betoltesId = System.Convert.ToInt32(cmdInsert.ExecuteScalar());
                }

                ProgressText += "Adatok törölve. Betöltés megkezdése...\n\n";

                // XML betöltés
                if (_connection is DuckDB.NET.Data.DuckDBConnection duckDbConnection)
                {
                    // Only a DuckDB connection can be imported into; any other connection type
                    // throws and is recorded as a failure by the catch below. The progress
                    // callback goes through the application dispatcher, so ProgressText changes on
                    // the UI thread even when the service reports from elsewhere.
                    var result = await Services.AuditXmlImportService.ImportAuditXmlAsync(
                        duckDbConnection, 
                        SelectedFilePath,
                        async (progress) =>
                        {
                            // UI thread-en frissítjük a progress szöveget
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                ProgressText += progress;
                            });
                        });

                    // Betöltés eredményének mentése
                    using (var cmdUpdate = _connection.CreateCommand())
                    {
                        // The success update targets the row by the id returned from the insert.
                        cmdUpdate.CommandText = @"
                        UPDATE auditxml_betoltesek 
                        SET betoltes_befejezese = ?,
                            statusz = ?,
                            uzenet = ?
                        WHERE id = ?";
                        // The status message lists the row counts the import service reported for
                        // each kind of data.
                        string uzenet = $"Sikeres betöltés: {result.XmlAdatok} xml adat, {result.CegAdatok} cégadat, {result.Naplok} napló, {result.Idoszakok} időszak, {result.Szamlaszamok} számlaszám, {result.Partnerek} partner, {result.Rogzitok} rögzítő, {result.Bizonylatok} bizonylat, {result.Tetelek} tétel";
                        cmdUpdate.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(System.DateTime.Now));
                        cmdUpdate.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter("Sikeres"));
                        cmdUpdate.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(uzenet));
                        cmdUpdate.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(betoltesId));
                        cmdUpdate.ExecuteNonQuery();
                    }
                }
                else
                {
                    throw new System.NotSupportedException("Jelenleg csak DuckDB import támogatott.");
                }

                // Reached only after the success update has been written.
                ProgressText += "\n✅ Betöltés sikeresen befejezve!\n";
                Dialog.Info("Az AuditXML fájl sikeresen betöltve!", "Siker");

                // Adatok újratöltése
                LoadXmlCegadatok();
                // Reloading refreshes XmlCegadatok and HasXmlData, which in turn re-enables the
                // copy command.
                LoadBetoltesek();
                
                // Fájl reset
                SelectedFilePath = string.Empty;
            }
            catch (System.Exception ex)
            {
                // Catches failures from the log insert, the import itself, the success update and
                // the unsupported-connection case.
                ProgressText += $"\n❌ Hiba történt: {ex.Message}\n";
                Dialog.Error($"Hiba történt a betöltés során:\n\n{ex.Message}", "Hiba");
                
                // Hiba mentése
                try
                {
                    using var cmdUpdateError = _connection.CreateCommand();
                    // betoltesId is declared inside the try block and cannot be used here, so the
                    // row is found by file name and in-progress status. This marks every
                    // in-progress row for that file name, and none if the failure happened before
                    // the insert.
                    cmdUpdateError.CommandText = @"
                    UPDATE auditxml_betoltesek 
                    SET betoltes_befejezese = ?,
                        statusz = ?,
                        uzenet = ?
                    WHERE fájlnev = ? AND statusz = 'Folyamatban'";
                    cmdUpdateError.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(System.DateTime.Now));
                    cmdUpdateError.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter("Sikertelen"));
                    cmdUpdateError.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(ex.Message));
                    cmdUpdateError.Parameters.Add(new DuckDB.NET.Data.DuckDBParameter(Path.GetFileName(SelectedFilePath)));
                    cmdUpdateError.ExecuteNonQuery();
                }
                catch { }

                // Reloaded so the log shows the row now marked Sikertelen.
                LoadBetoltesek();
            }
            finally
            {
                // Runs on every path, including the early returns inside the try block.
                IsImporting = false;
            }
        }

        /// <summary>
        /// Cleanup - lezárja a kapcsolatot
        /// </summary>
        public void Cleanup()
        {
            // Closes the connection only if it is not already closed, then disposes it and clears
            // the field. Afterwards the loaders do nothing, and an import shows the no-connection
            // error.
            try
            {
                if (_connection != null)
                {
                    if (_connection.State != ConnectionState.Closed)
                    {
                        _connection.Close();
                    }
                    _connection.Dispose();
                    _connection = null;
                }
            }
            catch (System.Exception)
            {
                // Ignore cleanup errors
            }
        }

        /// <summary>
        /// Előkészíti a nézetet egy új betöltéshez
        /// </summary>
        public void PrepareForImport()
        {
            // Clears only the progress text and the loaded XML company data. DbInfo and the import
            // log stay as they are, and HasXmlData = false disables copying until new data is
            // loaded.
            ProgressText = string.Empty;
            XmlCegadatok = null;
            HasXmlData = false;
        }

        partial void OnXmlCegadatokChanged(AuditXmlCegadatok? value)
        {
            // Called by the generated XmlCegadatok setter so the copy button follows the new
            // value.
            CopyXmlCegadatokToDbInfoCommand.NotifyCanExecuteChanged();
        }

        partial void OnIsImportingChanged(bool value)
        {
            // Re-evaluates copying both when an import starts and when it ends.
            CopyXmlCegadatokToDbInfoCommand.NotifyCanExecuteChanged();
        }

        partial void OnHasXmlDataChanged(bool value)
        {
            // Keeps the copy command in step with whether XML data was found.
            CopyXmlCegadatokToDbInfoCommand.NotifyCanExecuteChanged();
        }
    }
}
