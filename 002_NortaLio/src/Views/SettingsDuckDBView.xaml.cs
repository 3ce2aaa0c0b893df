/*
 * Lets the user view and change the folder that holds the .awdb database files. The stored folder
 * is loaded at construction and becomes the baseline _originalPath, and the count of .awdb files
 * directly inside it drives a warning panel. That panel is recomputed when a new folder is
 * browsed. Saving first checks the folder and creates it if needed, then asks for confirmation
 * when databases would be left behind. It writes the path to the settings file and
 * AppSettings.Instance and rewrites registry entries under the old folder to point under the new
 * one. The database files themselves are not copied or moved here.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.Views
{
    public partial class SettingsDuckDBView : UserControl
    {
        /// <summary>
        /// The last saved folder. It is the baseline for enabling the save button, for the
        /// leave-behind confirmation and for choosing which registry entries to rewrite, and it is
        /// replaced only after a successful save.
        /// </summary>
        private string _originalPath = string.Empty;
        /// <summary>
        /// The number of .awdb files directly in _originalPath, set by CheckForExistingDatabases.
        /// It is zero when the folder is missing or the scan failed, and CheckForDatabasesInNewPath
        /// reads it but never changes it.
        /// </summary>
        private int _databaseCount = 0;

        public SettingsDuckDBView()
        {
            InitializeComponent();
            // Runs in the constructor, so the path and warning reflect the settings as they were
            // when the view was created.
            LoadCurrentSettings();
        }

        private void LoadCurrentSettings()
        {
            // Betöltjük a jelenlegi beállítást
            _originalPath = AppSettings.Instance.DuckDbDirectory;
            txtDatabasePath.Text = _originalPath;
            
            // Ellenőrizzük, hogy vannak-e meglévő adatbázisok
            CheckForExistingDatabases();
        }

        private void CheckForExistingDatabases()
        {
            try
            {
                // Reset first so that a missing folder or a failing scan leaves the count at zero
                // rather than a value from an earlier folder.
                _databaseCount = 0;
                
                if (Directory.Exists(_originalPath))
                {
                    // Ellenőrzés: csak .awdb fájlok az aktuális mappában (almappák NEM)
                    var files = Directory.GetFiles(_originalPath, "*.awdb", SearchOption.TopDirectoryOnly);
                    
                    _databaseCount = files.Length;
                }
                
                if (_databaseCount > 0)
                {
                    warningPanel.Visibility = Visibility.Visible;
                    txtWarningMessage.Text = $"A jelenlegi könyvtárban {_databaseCount} adatbázis található. Az elérési út megváltoztatása előtt javasolt ezeket áthelyezni az új helyre!";
                }
                else
                {
                    warningPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                // Ha hiba van, ne jelenítünk meg figyelmeztetést
                warningPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens at the path currently in the text box; cancelling leaves the text,
            // the button and the warning unchanged.
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Válassza ki az adatbázis fájlok tárolási helyét",
                ShowNewFolderButton = true,
                SelectedPath = txtDatabasePath.Text
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtDatabasePath.Text = dialog.SelectedPath;
                // The comparison is ordinal and case-sensitive, so picking the same folder with
                // different casing or a trailing separator still enables saving.
                btnSavePath.IsEnabled = txtDatabasePath.Text != _originalPath;
                
                // Ellenőrizzük az új könyvtárban is
                CheckForDatabasesInNewPath(dialog.SelectedPath);
            }
        }

        /// <summary>
        /// Compares the browsed folder with the old folder's count. Databases only in the old
        /// folder give a copy-first warning, and any databases in the new folder give a
        /// will-be-available notice whether or not the old folder has any; otherwise the panel is
        /// hidden. For example, 3 old and 0 new shows the first message, while 3 old and 2 new
        /// shows the second.
        /// </summary>
        private void CheckForDatabasesInNewPath(string newPath)
        {
            try
            {
                int newPathDatabaseCount = 0;
                
                if (Directory.Exists(newPath))
                {
                    var files = Directory.GetFiles(newPath, "*.awdb", SearchOption.TopDirectoryOnly);
                    newPathDatabaseCount = files.Length;
                }
                
                // Figyelmeztetés, ha az új helyen üres, de a régin van
                if (_databaseCount > 0 && newPathDatabaseCount == 0)
                {
                    warningPanel.Visibility = Visibility.Visible;
                    txtWarningMessage.Text = $"A jelenlegi könyvtárban {_databaseCount} adatbázis található, de az új könyvtár üres! Másolja át az adatbázisokat az új helyre a mentés előtt.";
                }
                else if (newPathDatabaseCount > 0)
                {
                    warningPanel.Visibility = Visibility.Visible;
                    txtWarningMessage.Text = $"Az új könyvtárban {newPathDatabaseCount} adatbázis található. Ezek lesznek elérhetők a mentés után.";
                }
                else
                {
                    warningPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
                warningPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnSavePath_Click(object sender, RoutedEventArgs e)
        {
            string newPath = txtDatabasePath.Text;

            // Whitespace-only text is rejected before any file-system call.
            if (string.IsNullOrWhiteSpace(newPath))
            {
                System.Windows.MessageBox.Show(
                    "Az elérési út nem lehet üres!",
                    "Hiányzó adat",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Ellenőrizzük, hogy a könyvtár létezik-e
            try
            {
                // Directory.Exists and CreateDirectory share one try, so an invalid path or a
                // refused create shows the error and aborts without touching any settings;
                // declining the prompt also aborts.
                if (!Directory.Exists(newPath))
                {
                    var result = System.Windows.MessageBox.Show(
                        $"A megadott könyvtár nem létezik:\n\n{newPath}\n\nLétrehozzam?",
                        "Könyvtár létrehozása",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);

                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        Directory.CreateDirectory(newPath);
                    }
                    else
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Hiba a könyvtár létrehozása során:\n\n{ex.Message}",
                    "Hiba",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return;
            }

            // Figyelmeztetés, ha a jelenlegi könyvtár nem üres és az új útvonal eltér az eredetitől
            if (_databaseCount > 0 && newPath != _originalPath)
            {
                // Shown only when the last scan found databases in the old folder and the text
                // differs from it by ordinal comparison; any answer other than Yes aborts the
                // save.
                var result = System.Windows.MessageBox.Show(
                    $"A jelenlegi könyvtárban {_databaseCount} adatbázis található!\n\n" +
                    $"Az elérési út megváltoztatása után:\n" +
                    $"• Az adatbázis fájlok NEM lesznek automatikusan áthelyezve\n" +
                    $"• A Registry-ben lévő hivatkozások frissülnek az új könyvtárra\n" +
                    $"• Manuálisan át kell másolnia az adatbázisokat az új helyre\n\n" +
                    $"Biztos benne, hogy folytatni szeretné?",
                    "Figyelmeztetés",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (result != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // Mentés a beállítás fájlba
            try
            {
                // Captured before _originalPath is overwritten, because the registry rewrite needs
                // the old folder.
                string oldPath = _originalPath;
                
                // The whole settings file is loaded and saved back with only the directory
                // changed, so its other values are kept. If this throws, AppSettings, the registry
                // and _originalPath stay as they were.
                var userSettings = SettingsFileService.LoadSettings();
                userSettings.DuckDbDirectory = newPath;
                SettingsFileService.SaveSettings(userSettings);

                // AppSettings frissítése
                AppSettings.Instance.DuckDbDirectory = newPath;

                // Registry hivatkozások frissítése ha változott az útvonal
                if (oldPath != newPath)
                {
                    // UpdateRegistryPaths catches its own exceptions, so a registry failure does
                    // not stop the rest of the save from completing.
                    UpdateRegistryPaths(oldPath, newPath);
                }

                _originalPath = newPath;
                // Stays disabled until a different folder is browsed again.
                btnSavePath.IsEnabled = false;

                System.Windows.MessageBox.Show(
                    $"Az adatbázis elérési útja sikeresen mentve!\n\n" +
                    $"A Registry-ben lévő hivatkozások frissítve lettek az új elérési útra.\n\n" +
                    $"FONTOS: Ne felejtse el átmásolni az adatbázis fájlokat (.awdb) az új helyre!\n\n" +
                    $"A változtatások teljes érvényesítéséhez javasolt az alkalmazás újraindítása.",
                    "Siker",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                
                // Frissítsük a figyelmeztetést az új helyre
                CheckForExistingDatabases();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Hiba a beállítások mentése során:\n\n{ex.Message}",
                    "Hiba",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Registry hivatkozások frissítése megváltozott alapértelmezett útvonal esetén.
        /// A meglévő adatbázisokat átváltoztatja az új útvonalra.
        /// </summary>
        private void UpdateRegistryPaths(string oldBasePath, string newBasePath)
        {
            try
            {
                // Every registered database is read once up front, and entries are then
                // re-registered one at a time while iterating this list.
                var allDbs = RegistryDbService.GetRegisteredDatabases();
                int updatedCount = 0;
                int failedCount = 0;

                // A path matches when it starts with the old folder, ignoring case, and the match
                // ends at a separator or at the end of the path. For example, with the old folder
                // 'C:\Data', 'C:\Data\Sub\a.awdb' matches because the next character is '\', while
                // 'C:\Data2\b.awdb' does not because the next character is '2'.
                foreach (var db in allDbs)
                {
                    // Csak azokat frissítjük amelyek az aktuális könyvtárban vannak
                    if (db.FilePath.StartsWith(oldBasePath, StringComparison.OrdinalIgnoreCase)
                        && (db.FilePath.Length == oldBasePath.Length
                            || oldBasePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                            || oldBasePath.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                            || db.FilePath[oldBasePath.Length] == Path.DirectorySeparatorChar
                            || db.FilePath[oldBasePath.Length] == Path.AltDirectorySeparatorChar))
                    {
                        // Új útvonal meghatározása
                        string relativePath = db.FilePath.Substring(oldBasePath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        // The part after the old folder, stripped of leading separators, is kept
                        // under the new folder, so 'Sub\a.awdb' with the new folder 'D:\New' gives
                        // 'D:\New\Sub\a.awdb'. A path equal to the old folder leaves an empty
                        // relative part and maps to the new folder itself.
                        string newFilePath = Path.Combine(newBasePath, relativePath);

                        // Unregistering runs before registering. If registering then fails, the
                        // old entry is already removed and the item only adds to failedCount.
                        // Company name, tax number and year are carried over unchanged.
                        try
                        {
                            // Régi regisztrálás törlése
                            RegistryDbService.UnregisterDatabase(db.FilePath);
                            
                            // Új útvonal regisztrálása
                            RegistryDbService.RegisterDatabase(newFilePath, db.CompanyName, db.TaxNumber, db.CompanyYear);
                            updatedCount++;
                        }
                        catch (Exception)
                        {
                            failedCount++;
                        }
                    }
                }

                // The counts go only to debug output, and only when at least one entry was
                // updated, so the user sees no per-entry result.
                if (updatedCount > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"Registry frissítés: {updatedCount} sikeres, {failedCount} sikertelen");
                }
            }
            catch (Exception ex)
            {
                // A failure to read the registered list is written only to debug output, and the
                // caller carries on with the save.
                System.Diagnostics.Debug.WriteLine($"Hiba a Registry frissítése során: {ex.Message}");
            }
        }
    }
}
