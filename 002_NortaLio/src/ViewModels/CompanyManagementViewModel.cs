/*
 * Lists registered company databases, creates, edits, opens and deletes them, and registers
 * database files found in the configured folder that are not yet registered. The list is built
 * cheaply from registry entries alone. Each entry starts with IsValid true and HasFullDetails
 * false. Selecting a company, or editing or opening it, triggers EnsureCompanyDetailsLoadedAsync,
 * which reads the db_info row from the file and either fills in the full details or marks the
 * entry invalid. Every command that changes data ends by reloading the list through
 * LoadCompaniesAsync. Opening and deleting coordinate with the shared AppSettings.Instance
 * open-company state and tell listeners through the two events.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.Services.Interfaces;
using NortaLio.Views;

namespace NortaLio.ViewModels;

/// <summary>
/// ViewModel a cégkezelés funkcióhoz
/// </summary>
public partial class CompanyManagementViewModel : ObservableObject
{
    /// <summary>
    /// Creates, updates, scans and opens the company database files; registry bookkeeping goes
    /// through the static RegistryDbService instead.
    /// </summary>
    private readonly IDatabaseService _databaseService;

    /// <summary>
    /// Replaced with a new collection on every reload, so the entries are fresh objects that have
    /// to load their details again.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DatabaseFileInfo> _companies = new();

    /// <summary>
    /// Changing it runs OnSelectedCompanyChanged, which starts the lazy detail load for the new
    /// selection.
    /// </summary>
    [ObservableProperty]
    private DatabaseFileInfo? _selectedCompany;

    /// <summary>
    /// Set during the registry read and the folder scan.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Raised only after an open succeeded, the shared settings were set and the list was reloaded.
    /// </summary>
    public event EventHandler? CompanyOpenedSuccessfully;
    /// <summary>
    /// Raised during deletion when the company being deleted is the one currently open, after the
    /// open-company settings are cleared.
    /// </summary>
    public event EventHandler? CloseTabsAfterClosingCompany;

    public CompanyManagementViewModel(IDatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    /// <summary>
    /// Cégek betöltése
    /// </summary>
    [RelayCommand]
    private async Task LoadCompaniesAsync()
    {
        IsLoading = true;
        try
        {
            // The registry read runs on a worker thread so the UI stays responsive; no database
            // file is opened here.
            var registeredDatabases = await Task.Run(() => RegistryDbService.GetRegisteredDatabases());
            // The path is captured before the collection is replaced, so the same company can be
            // selected again in the new list.
            var selectedCompanyPath = SelectedCompany?.FilePath;

            // Every entry is assumed valid and only partly filled, with name, tax number, year and
            // last access taken from the registry. Real validity is checked later, when the
            // details are loaded.
            var availableCompanies = registeredDatabases
                .Select(entry => new DatabaseFileInfo
                {
                    FileName = entry.FileName,
                    FilePath = entry.FilePath,
                    IsValid = true,
                    HasFullDetails = false,
                    DbInfo = CreateFallbackDbInfo(entry)
                })
                .ToList();

            Companies = new ObservableCollection<DatabaseFileInfo>(availableCompanies);

            // Matching is by file path, ignoring case, so "C:\Db\A.awdb" reselects "c:\db\a.awdb".
            // Assigning a found entry starts its detail load, and if no entry matches, the
            // selection becomes null.
            SelectedCompany = string.IsNullOrWhiteSpace(selectedCompanyPath)
                ? null
                : Companies.FirstOrDefault(x =>
                    string.Equals(x.FilePath, selectedCompanyPath, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Új cég létrehozása
    /// </summary>
    [RelayCommand]
    private async Task NewCompanyAsync()
    {
        // A null DbInfo together with new mode means the dialog starts empty; its DbInfo property
        // holds the entered data once the user confirms.
        var dialog = new CompanyEditDialog(null, isNewMode: true)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            var dbInfo = dialog.DbInfo;
            
            // Adatbázis létrehozása
            try
            {
                // A random GUID name keeps the file name independent of the company name, so
                // companies with the same name do not clash.
                var fileName = GenerateDatabaseFileName();
                var filePath = Path.Combine(AppSettings.Instance.DuckDbDirectory, fileName);

                // Ellenőrizze, hogy a mappa létezik-e
                if (!Directory.Exists(AppSettings.Instance.DuckDbDirectory))
                {
                    // CreateDatabase receives a path inside this folder, so the folder has to
                    // exist first.
                    Directory.CreateDirectory(AppSettings.Instance.DuckDbDirectory);
                }

                // Adatbázis létrehozása
                if (_databaseService.CreateDatabase(filePath, dbInfo, out var dbError))
                {
                    try
                    {
                        // The registry entry is what LoadCompaniesAsync lists, so without it the
                        // new database would not appear.
                        RegistryDbService.RegisterDatabase(
                            filePath,
                            dbInfo.Cegnev,
                            dbInfo.Adoszam,
                            dbInfo.CegEv);
                    }
                    catch (Exception regEx)
                    {
                        // A registry failure is only written to the console; the database file
                        // stays and the success message still shows.
                        System.Console.WriteLine("Registry update failed: " + regEx.Message);
                    }

                    Dialog.Info("Az új cég sikeresen létrehozva!", "Siker");
                    // Reloads from the registry so the new company appears in the list.
                    await LoadCompaniesAsync();
                }
                else
                {
                    // The service reports its failure text through the out parameter; without one,
                    // a generic note is appended instead.
                    var detail = !string.IsNullOrEmpty(dbError)
                        ? "\n\nHiba részletei:\n" + dbError
                        : "\n\nNincs részletes hibaüzenet.";

                    Dialog.Error(
                        "Hiba történt az új cég létrehozása során!" + detail,
                        "Hiba");
                }
            }
            catch (Exception ex)
            {
                Dialog.Error(
                    $"Hiba a mentés során:\n\n{ex.Message}",
                    "Hiba");
            }
        }
    }

    /// <summary>
    /// Cég szerkesztése
    /// </summary>
    [RelayCommand]
    private async Task EditCompanyAsync()
    {
        // A selected entry with no DbInfo is treated the same as no selection.
        if (SelectedCompany?.DbInfo == null)
        {
            Dialog.Warning(
                "Kérem válasszon ki egy céget a szerkesztéshez!",
                "Figyelmeztetés");
            return;
        }

        // The registry-based entry holds only a few fields, so the full db_info row is read before
        // the dialog is filled; an unreadable file stops the edit here.
        if (!await EnsureCompanyDetailsLoadedAsync(SelectedCompany))
        {
            Dialog.Error(
                "A kijelölt cég részletes adatai nem olvashatók be.",
                "Hiba");
            return;
        }

        var dialog = new CompanyEditDialog(SelectedCompany.DbInfo, isNewMode: false)
        {
            Owner = Application.Current.MainWindow
        };

        if (dialog.ShowDialog() == true)
        {
            var dbInfo = dialog.DbInfo;
            
            // Adatbázis frissítése
            try
            {
                // The edited data is written into the company's own database file first; the
                // registry copy is updated only if that succeeds.
                if (_databaseService.UpdateDatabaseInfo(SelectedCompany.FilePath, dbInfo, out var dbError))
                {
                    try
                    {
                        // Re-registers the same path with the edited name, tax number and year;
                        // any failure here is ignored and the success message still follows.
                        RegistryDbService.RegisterDatabase(
                            SelectedCompany.FilePath,
                            dbInfo.Cegnev,
                            dbInfo.Adoszam,
                            dbInfo.CegEv);
                    }
                    catch
                    {
                    }

                    Dialog.Info("A cég adatai sikeresen frissítve!", "Siker");
                    // Reloading rebuilds the entries from the registry, so the list shows the
                    // registry values and the detail load starts again for the reselected entry.
                    await LoadCompaniesAsync();
                }
                else
                {
                    var detail = !string.IsNullOrEmpty(dbError)
                        ? "\n\nHiba részletei:\n" + dbError
                        : "\n\nNincs részletes hibaüzenet.";

                    Dialog.Error(
                        "Hiba történt a cég adatainak frissítése során!" + detail,
                        "Hiba");
                }
            }
            catch (Exception ex)
            {
                Dialog.Error(
                    $"Hiba a mentés során:\n\n{ex.Message}",
                    "Hiba");
            }
        }
    }

    /// <summary>
    /// Nem regisztrált cégek beolvasása
    /// </summary>
    [RelayCommand]
    private async Task RegisterMissingCompaniesAsync()
    {
        // Scans the configured folder and registers database files the registry does not list yet.
        var directory = AppSettings.Instance.DuckDbDirectory;

        if (string.IsNullOrWhiteSpace(directory))
        {
            Dialog.Warning(
                "Nincs beállítva DuckDB mappa.",
                "Figyelmeztetés");
            return;
        }

        if (!Directory.Exists(directory))
        {
            Dialog.Warning(
                "A beállított mappa nem található.",
                "Figyelmeztetés");
            return;
        }

        IsLoading = true;
        try
        {
            // Registered names go into a set that ignores case, so "A.awdb" and "a.awdb" count as
            // the same file.
            var registered = await Task.Run(() => RegistryDbService.GetRegisteredDatabases());
            var registeredFileNames = registered
                .Select(x => x.FileName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The service reports for each file whether it is valid and, when it is, the DbInfo it
            // read.
            var availableDatabases = await _databaseService.GetAvailableDatabasesAsync(directory);
            var registeredCount = 0;
            var skippedInvalidCount = 0;

            foreach (var db in availableDatabases)
            {
                // The registry database sits in the same folder and is never registered as a
                // company.
                if (string.Equals(db.FileName, "registry.awdb", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (registeredFileNames.Contains(db.FileName))
                {
                    continue;
                }

                // Files that could not be read, or that have no company data, are only counted, so
                // the message can report them.
                if (!db.IsValid || db.DbInfo == null)
                {
                    skippedInvalidCount++;
                    continue;
                }

                // An exception here ends the loop and is caught below; files registered before it
                // stay registered, but the list is not reloaded.
                RegistryDbService.RegisterDatabase(
                    db.FilePath,
                    db.DbInfo.Cegnev,
                    db.DbInfo.Adoszam,
                    db.DbInfo.CegEv);

                // Adding the name means a second scan result with the same file name is skipped
                // rather than registered twice.
                registeredFileNames.Add(db.FileName);
                registeredCount++;
            }

            // The nested load sets IsLoading back to false when it finishes, so the flag is
            // already off while the result message shows.
            await LoadCompaniesAsync();

            // For example, 3 registered and 1 skipped reports both counts, while 0 registered and
            // 0 skipped says that nothing new was found.
            if (registeredCount == 0)
            {
                Dialog.Info(
                    skippedInvalidCount > 0
                        ? $"Nem volt újonnan regisztrálható adatbázis. {skippedInvalidCount} fájl kihagyva, mert nem olvasható vagy nem érvényes."
                        : "Nem található olyan adatbázis a beállított mappában, amely még nincs regisztrálva.",
                    "Regisztrálás");
            }
            else
            {
                Dialog.Info(
                    skippedInvalidCount > 0
                        ? $"{registeredCount} adatbázis sikeresen regisztrálva. {skippedInvalidCount} fájl kihagyva, mert nem olvasható vagy nem érvényes."
                        : $"{registeredCount} adatbázis sikeresen regisztrálva.",
                    "Siker");
            }
        }
        catch (Exception ex)
        {
            Dialog.Error(
                $"Hiba a regisztrálás során:\n\n{ex.Message}",
                "Hiba");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Cég megnyitása
    /// </summary>
    [RelayCommand]
    private async Task OpenCompanyAsync()
    {
        if (SelectedCompany == null)
        {
            Dialog.Warning(
                "Kérem válasszon ki egy céget a megnyitáshoz!",
                "Figyelmeztetés");
            return;
        }

        // Loading the details also confirms the file is readable; a locked or empty database stops
        // the open before the settings change.
        if (!await EnsureCompanyDetailsLoadedAsync(SelectedCompany))
        {
            Dialog.Error(
                "A kijelölt cég részletes adatai nem olvashatók be.",
                "Hiba");
            return;
        }

        try
        {
            // The connection only proves the file can be opened; it is disposed when the try block
            // ends.
            using var connection = _databaseService.OpenConnection(SelectedCompany.FilePath);
            if (connection != null)
            {
                // Frissítjük az utolsó megnyitás dátumát
                if (SelectedCompany.DbInfo != null)
                {
                    // This changes only the in-memory object; the registry timestamp is updated
                    // separately, and the reload below replaces the object anyway.
                    SelectedCompany.DbInfo.UtolsoMegnyitas = DateTime.Now;
                }

                try
                {
                    RegistryDbService.UpdateLastAccess(SelectedCompany.FilePath);
                }
                catch
                {
                }

                // Beállítjuk az AppSettings-ben
                AppSettings.Instance.OpenCompanyInfo = SelectedCompany.DbInfo;
                // These three settings together mark the company as open; DeleteCompanyAsync
                // checks HasOpenCompany and this path.
                AppSettings.Instance.OpenCompanyFilePath = SelectedCompany.FilePath;
                AppSettings.Instance.HasOpenCompany = true;

                Dialog.Info(
                    $"A(z) '{(SelectedCompany.DbInfo?.Cegnev)}' cég sikeresen megnyitva!",
                    "Siker");

                await LoadCompaniesAsync();

                // Raised after the reload, so listeners see the updated list and the settings
                // already in place.
                CompanyOpenedSuccessfully?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                Dialog.Error(
                    "Nem sikerült megnyitni az adatbázist!",
                    "Hiba");
            }
        }
        catch (Exception ex)
        {
            Dialog.Error(
                $"Hiba történt a cég megnyitása során:\n\n{ex.Message}",
                "Hiba");
        }
    }

    /// <summary>
    /// Cég törlése
    /// </summary>
    [RelayCommand]
    private async Task DeleteCompanyAsync()
    {
        if (SelectedCompany == null)
        {
            Dialog.Warning(
                "Kérem válasszon ki egy céget a törléshez!",
                "Figyelmeztetés");
            return;
        }

        // Computed before confirmation. Full paths are compared ignoring case, so a relative and
        // an absolute path to the same file still match.
        var isOpenCompany = AppSettings.Instance.HasOpenCompany &&
                            !string.IsNullOrWhiteSpace(AppSettings.Instance.OpenCompanyFilePath) &&
                            string.Equals(
                                Path.GetFullPath(AppSettings.Instance.OpenCompanyFilePath),
                                Path.GetFullPath(SelectedCompany.FilePath),
                                StringComparison.OrdinalIgnoreCase);

        if (Dialog.Confirm(
            $"Biztosan törli a következő céget?\n\n{SelectedCompany.DbInfo?.Cegnev ?? SelectedCompany.FileName}\n\nEz a művelet nem vonható vissza!",
            "Megerősítés"))
        {
            try
            {
                if (isOpenCompany)
                {
                    // The open-company state is cleared and the tabs are asked to close before the
                    // file is deleted.
                    AppSettings.Instance.HasOpenCompany = false;
                    AppSettings.Instance.OpenCompanyFilePath = null;
                    AppSettings.Instance.OpenCompanyInfo = null;
                    CloseTabsAfterClosingCompany?.Invoke(this, EventArgs.Empty);
                }

                // A file that no longer exists is only unregistered.
                if (File.Exists(SelectedCompany.FilePath))
                {
                    // If the delete throws, the catch shows the error, and the registry entry plus
                    // any cleared open-company state stay as they are.
                    File.Delete(SelectedCompany.FilePath);
                }

                try
                {
                    // The entry is unregistered even when the file was already gone; a failure
                    // here is ignored.
                    RegistryDbService.UnregisterDatabase(SelectedCompany.FilePath);
                }
                catch
                {
                }

                await LoadCompaniesAsync();
                Dialog.Info("A cég sikeresen törölve!", "Siker");
            }
            catch (Exception ex)
            {
                Dialog.Error(
                    "Hiba a törlés során: " + ex.Message,
                    "Hiba");
            }
        }
    }

    private static string GenerateDatabaseFileName()
    {
        // The "D" format gives the 36-character hyphenated GUID text followed by ".awdb".
        return $"{Guid.NewGuid():D}.awdb";
    }

    private static DbInfo CreateFallbackDbInfo(RegistryEntry entry)
    {
        // Holds only the fields the registry keeps; the remaining fields stay at their defaults
        // until ReadDbInfoAsync replaces this object.
        return new DbInfo
        {
            Cegnev = entry.CompanyName,
            Adoszam = entry.TaxNumber,
            CegEv = entry.CompanyYear,
            UtolsoMegnyitas = entry.LastAccess
        };
    }

    partial void OnSelectedCompanyChanged(DatabaseFileInfo? value)
    {
        // Only valid entries that are still partly filled start a load, so an entry already marked
        // invalid or already loaded is not read again.
        if (value != null && value.IsValid && !value.HasFullDetails)
        {
            // Fire-and-forget, because a property-change hook cannot await; the wrapper keeps
            // exceptions from escaping unobserved.
            _ = LoadSelectedCompanyDetailsAsync(value);
        }
    }

    private async Task LoadSelectedCompanyDetailsAsync(DatabaseFileInfo company)
    {
        try
        {
            await EnsureCompanyDetailsLoadedAsync(company);
        }
        catch
        {
        }
    }

    private async Task<bool> EnsureCompanyDetailsLoadedAsync(DatabaseFileInfo company)
    {
        // An entry marked invalid by an earlier failed load stays invalid until the list is
        // rebuilt from the registry.
        if (!company.IsValid)
        {
            return false;
        }

        if (company.HasFullDetails)
        {
            return true;
        }

        try
        {
            // Any open or read error, such as a locked file, surfaces here and is mapped in the
            // catch below.
            var dbInfo = await ReadDbInfoAsync(company.FilePath);
            if (dbInfo == null)
            {
                // A db_info table with no rows makes the entry invalid, so edit and open are
                // refused.
                company.IsValid = false;
                company.ErrorMessage = "A db_info tábla üres.";
                return false;
            }

            company.DbInfo = dbInfo;
            company.ErrorMessage = null;
            company.IsValid = true;
            // Set last, after the DbInfo is replaced, so an entry never claims full details while
            // it still holds registry data.
            company.HasFullDetails = true;

            if (SelectedCompany == company)
            {
                // The selected object was changed in place, and assigning the same instance again
                // would not raise a notification, so bindings are told to read it again.
                OnPropertyChanged(nameof(SelectedCompany));
            }

            return true;
        }
        catch (Exception ex)
        {
            company.IsValid = false;
            company.ErrorMessage = NormalizeCompanyLoadError(ex);
            return false;
        }
    }

    /// <summary>
    /// The read runs on a worker thread over a read-only connection. It returns null when db_info
    /// is empty and otherwise maps only its first row.
    /// </summary>
    private async Task<DbInfo?> ReadDbInfoAsync(string filePath)
    {
        return await Task.Run(() =>
        {
            // Connection, command and reader are all disposed when the lambda returns, whether or
            // not a row was found.
            using var connection = _databaseService.OpenReadOnlyConnection(filePath);
            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT cegnev, megjegyzes, adoszam, cegjegyzekszam, szekhely,
                       kapcsolattarto, email, telefonszam, ceg_ev, verzio,
                       letrehozas, modositas, utolso_megnyitas
                FROM db_info
                LIMIT 1";

            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            return new DbInfo
            {
                Cegnev = GetString(reader, "cegnev"),
                Megjegyzes = GetString(reader, "megjegyzes"),
                Adoszam = GetString(reader, "adoszam"),
                Cegjegyzekszam = GetString(reader, "cegjegyzekszam"),
                Szekhely = GetString(reader, "szekhely"),
                Kapcsolattarto = GetString(reader, "kapcsolattarto"),
                Email = GetString(reader, "email"),
                Telefonszam = GetString(reader, "telefonszam"),
                CegEv = GetString(reader, "ceg_ev"),
                Verzio = GetString(reader, "verzio"),
                Letrehozas = GetDateTime(reader, "letrehozas"),
                Modositas = GetDateTime(reader, "modositas"),
                UtolsoMegnyitas = GetDateTime(reader, "utolso_megnyitas")
            };
        });
    }

    /// <summary>
    /// DBNull becomes an empty string, and any other value uses its text form, so a numeric value
    /// such as 2024 becomes "2024".
    /// </summary>
    private static string GetString(System.Data.Common.DbDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetValue(ordinal)?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// DBNull becomes null; other values are read through the reader's GetDateTime.
    /// </summary>
    private static DateTime? GetDateTime(System.Data.Common.DbDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);
    }

    private static string NormalizeCompanyLoadError(Exception ex)
    {
        // All three substrings are matched ignoring case; any one of them gives the single
        // locked-file message.
        if (ex.Message.Contains("process cannot access", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("File is already open", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("zárolva", StringComparison.OrdinalIgnoreCase))
        {
            return "Zárolva (másik folyamat használja)";
        }

        // Any other error is shown with its own message unchanged.
        return ex.Message;
    }
}
