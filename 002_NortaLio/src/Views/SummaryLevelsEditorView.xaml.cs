/*
 * Lets the user list, filter, add, rename and delete rows of the auditxml_osszesito_szintek table
 * in the open company's DuckDB file, export them to Excel or PDF, and import them from Excel.
 * LoadData reads every row into _allLevels, wraps that list in a filtered collection view bound to
 * the grid, and runs again after each write so the grid matches the stored rows. The editor
 * switches between new and edit mode through SetMode. The shared _isNewMode flag decides whether
 * saving inserts or updates, and whether deleting is allowed. Excel export and import use the same
 * sheet name and header texts, so an exported file can be imported back, replacing the whole table
 * in one transaction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DuckDB.NET.Data;
using NortaLio.Models;
using NortaLio.Services;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Win32;
using ClosedXML.Excel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using NortaLio.Helpers;

namespace NortaLio.Views
{
    public partial class SummaryLevelsEditorView : UserControl, IContextHelpProvider
    {
        /// <summary>
        /// Default collection view over _allLevels. It stays null until the first successful load,
        /// so the filter handler refreshes it through a null check.
        /// </summary>
        private ICollectionView? _levelsView;
        /// <summary>
        /// In-memory copy of every stored row, rebuilt by LoadData. The exports read this list
        /// directly, so they include rows the grid filter currently hides.
        /// </summary>
        private List<SummaryLevel> _allLevels = new();
        private string? _connectionString;
        /// <summary>
        /// True means saving creates a new row. False means it edits the row picked in the grid.
        /// Only SetMode writes it; save and delete read it.
        /// </summary>
        private bool _isNewMode = true;

        /// <summary>
        /// Relative documentation path that the help button hands to DocumentationHelper.Open.
        /// </summary>
        public string DocumentationPath => "fajl/summary_levels/";

        /// <summary>
        /// Needs an open company. Without one it shows an error and disables the whole control, but
        /// it still puts the editor into new mode. The QuestPDF license type is set here, before
        /// any PDF export, because QuestPDF requires one before it renders a document.
        /// </summary>
        public SummaryLevelsEditorView()
        {
            InitializeComponent();
            
            // QuestPDF alapértelmezés beállítása
            QuestPDF.Settings.License = LicenseType.Community;
            
            // Adatbáziskapcsolat beállítása
            if (AppSettings.Instance.HasOpenCompany && !string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                _connectionString = $"Data Source={AppSettings.Instance.OpenCompanyFilePath};";
                // LoadData runs before SetMode, so the grid is filled before the editor mode is
                // set.
                LoadData();
            }
            else
            {
                MessageBox.Show("Nincs megnyitott cég!", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                IsEnabled = false;
            }

            SetMode(true); // Alapból Új mód
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(DocumentationPath);
        }

        /// <summary>
        /// Rebuilds _allLevels from the table, ordered by szamlaszam, and rebinds the grid. A
        /// read-only connection is enough because only a SELECT runs. NULL text columns become
        /// empty strings, and a NULL sorrend stays null. If anything throws, the error is shown and
        /// _allLevels stays empty from the Clear below.
        /// </summary>
        private void LoadData()
        {
            // Clearing first keeps rows from an earlier load from appearing twice after a reload.
            _allLevels.Clear();

            try
            {
                using var conn = DatabaseConnectionHelper.CreateReadOnlyConnection(AppSettings.Instance.OpenCompanyFilePath);
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT szamlaszam, nev, sorrend FROM auditxml_osszesito_szintek ORDER BY szamlaszam";
                
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var level = new SummaryLevel
                    {
                        Szamlaszam = reader.IsDBNull(0) ? "" : reader.GetString(0),
                        Nev = reader.IsDBNull(1) ? "" : reader.GetString(1),
                        Sorrend = reader.IsDBNull(2) ? null : reader.GetInt32(2)
                    };
                    _allLevels.Add(level);
                }

                // CollectionView létrehozása szűréshez
                _levelsView = CollectionViewSource.GetDefaultView(_allLevels);
                // With Filter assigned, the view asks FilterLevels about each item, so the current
                // filter texts apply immediately after every reload.
                _levelsView.Filter = FilterLevels;
                gridLevels.ItemsSource = _levelsView;

                // Runs after binding, so the count reflects the reloaded and filtered rows.
                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba az adatok betöltésekor: {ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Szűrés

        /// <summary>
        /// Case-insensitive substring match on both fields. Both boxes must match, and an empty box
        /// matches everything. Example: "38" in the account box with an empty name box keeps "381"
        /// and "4380" but drops "411". A null field fails any non-empty filter, and items that are
        /// not SummaryLevel are hidden.
        /// </summary>
        private bool FilterLevels(object item)
        {
            if (item is SummaryLevel level)
            {
                bool matchSzamla = string.IsNullOrEmpty(txtFilterSzamla.Text) || 
                    (level.Szamlaszam?.ToLower().Contains(txtFilterSzamla.Text.ToLower()) ?? false);
                
                bool matchNev = string.IsNullOrEmpty(txtFilterNev.Text) || 
                    (level.Nev?.ToLower().Contains(txtFilterNev.Text.ToLower()) ?? false);

                return matchSzamla && matchNev;
            }
            return false;
        }

        /// <summary>
        /// Shared by both filter boxes. Each keystroke re-evaluates every item through
        /// FilterLevels, then recounts the visible rows.
        /// </summary>
        private void Filter_TextChanged(object sender, TextChangedEventArgs e)
        {
            _levelsView?.Refresh();
            UpdateStatus();
        }

        /// <summary>
        /// Emptying each box raises its TextChanged event, which refreshes the view and the status.
        /// No explicit refresh is needed here.
        /// </summary>
        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            txtFilterSzamla.Text = "";
            txtFilterNev.Text = "";
        }

        #endregion

        #region Szerkesztés

        /// <summary>
        /// A picked row is copied into the editor and switches it to edit mode. A selection that
        /// becomes null, as when the new button clears it, is ignored here, so the caller sets the
        /// mode in that case.
        /// </summary>
        private void GridLevels_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridLevels.SelectedItem is SummaryLevel selected)
            {
                PopulateFields(selected);
                SetMode(false); // Szerkesztés mód
            }
        }

        private void PopulateFields(SummaryLevel item)
        {
            txtEditSzamla.Text = item.Szamlaszam;
            txtEditNev.Text = item.Nev;
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the selection first means the following SelectionChanged finds no item and
            // leaves the editor alone. The editor is then cleared and put into new mode.
            gridLevels.SelectedItem = null;
            ClearEditor();
            SetMode(true); // Új mód
        }

        private void ClearEditor()
        {
            txtEditSzamla.Text = "";
            txtEditNev.Text = "";
        }

        /// <summary>
        /// In edit mode the account number is read-only because it is the key used by the UPDATE
        /// and DELETE WHERE clauses. Editing it would make save or delete target a different row or
        /// no row. Delete is enabled only in edit mode, and the save caption shows which action
        /// saving performs.
        /// </summary>
        private void SetMode(bool isNew)
        {
            _isNewMode = isNew;
            txtEditSzamla.IsReadOnly = !isNew; // Szerkesztés módban a számlaszám nem módosítható
            btnDelete.IsEnabled = !isNew;
            btnSave.Content = isNew ? "Hozzáadás" : "Mentés";
        }

        /// <summary>
        /// Validates the account number, then inserts or updates depending on _isNewMode, and
        /// finally reloads. The whitespace check runs on the untrimmed text, which still rejects
        /// input made only of spaces. Both stored values are trimmed.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Validáció
            if (string.IsNullOrWhiteSpace(txtEditSzamla.Text))
            {
                MessageBox.Show("A számlaszám megadása kötelező!", "Hiányzó adat", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Sorrend is always null here. An insert stores NULL, and an update also writes NULL
            // into sorrend, whatever the row held before.
            var newItem = new SummaryLevel
            {
                Szamlaszam = txtEditSzamla.Text.Trim(),
                Nev = txtEditNev.Text.Trim(),
                Sorrend = null
            };

            try
            {
                // A writable connection, unlike the read-only one LoadData uses.
                using var conn = DatabaseConnectionHelper.CreateConnection(AppSettings.Instance.OpenCompanyFilePath);
                using var cmd = conn.CreateCommand();

                if (_isNewMode)
                {
                    // Duplikáció ellenőrzés
                    cmd.CommandText = "SELECT COUNT(*) FROM auditxml_osszesito_szintek WHERE szamlaszam = ?";
                    cmd.Parameters.Add(new DuckDBParameter(newItem.Szamlaszam));
                    // COUNT(*) comes back as a 64-bit integer, hence the cast to long. The 0L
                    // fallback covers a null scalar.
                    long count = (long)(cmd.ExecuteScalar() ?? 0L);
                    // Drops the lookup parameter so the same command can carry exactly the three
                    // positional INSERT parameters. Left in place, it would stay first and shift
                    // every binding by one.
                    cmd.Parameters.Clear();
                    if (count > 0)
                    {
                        MessageBox.Show("Ez a számlaszám már létezik!", "Duplikáció", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    cmd.CommandText = @"
                        INSERT INTO auditxml_osszesito_szintek (szamlaszam, nev, sorrend) 
                        VALUES (?, ?, ?)";
                    cmd.Parameters.Add(new DuckDBParameter(newItem.Szamlaszam));
                    cmd.Parameters.Add(new DuckDBParameter(newItem.Nev));
                    // The object cast gives both sides of ?? a common type, so a null Sorrend is
                    // sent as DBNull, which becomes SQL NULL.
                    cmd.Parameters.Add(new DuckDBParameter(newItem.Sorrend ?? (object)DBNull.Value));
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // Update
                    cmd.CommandText = @"
                        UPDATE auditxml_osszesito_szintek 
                        SET nev = ?, sorrend = ? 
                        WHERE szamlaszam = ?";
                    // Parameters bind by position to the ? marks, so the order must be nev,
                    // sorrend, then szamlaszam for the WHERE clause.
                    cmd.Parameters.Add(new DuckDBParameter(newItem.Nev));
                    cmd.Parameters.Add(new DuckDBParameter(newItem.Sorrend ?? (object)DBNull.Value));
                    cmd.Parameters.Add(new DuckDBParameter(newItem.Szamlaszam)); // WHERE
                    cmd.ExecuteNonQuery();
                }

                // Reloading replaces every object in _allLevels with a freshly read one, so the
                // grid shows what the database now holds.
                LoadData();
                
                if (_isNewMode)
                {
                    ClearEditor();
                    // In new mode the editor is emptied and focused, ready for the next row.
                    txtEditSzamla.Focus();
                }
                else
                {
                    // Frissítés után kijelölés visszaállítása
                    var selected = _allLevels.FirstOrDefault(x => x.Szamlaszam == newItem.Szamlaszam);
                    if (selected != null && gridLevels.Items.Contains(selected))
                    {
                        gridLevels.SelectedItem = selected;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Mentési hiba: {ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Second guard besides the disabled button, so a delete can never run without a picked
            // row.
            if (_isNewMode) return;

            // The account box is read-only in edit mode, so its text is still the key of the row
            // picked in the grid.
            string szamla = txtEditSzamla.Text;
            if (MessageBox.Show($"Biztosan törölni szeretné a következőt: {szamla}?", 
                "Megerősítés", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    using var conn = DatabaseConnectionHelper.CreateConnection(AppSettings.Instance.OpenCompanyFilePath);
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "DELETE FROM auditxml_osszesito_szintek WHERE szamlaszam = ?";
                    cmd.Parameters.Add(new DuckDBParameter(szamla));
                    cmd.ExecuteNonQuery();
                    
                    LoadData();
                    // The new-button handler ignores its arguments, so nulls are passed. It clears
                    // the selection and the editor and returns to new mode.
                    BtnNew_Click(null!, null!);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Törlési hiba: {ex.Message}", "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control is not hosted in a window, and the
            // null-conditional then skips the close.
            Window.GetWindow(this)?.Close();
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Counts gridLevels.Items, which on a filtered view holds only the rows that pass the
        /// filter. Example: 120 stored rows with 7 matching shows "7 pont".
        /// </summary>
        private void UpdateStatus()
        {
            var count = gridLevels.Items.Count;
            txtStatus.Text = $"{count} pont";
        }

        #endregion

        // ========== EXCEL KEZELÉS ==========

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The check uses the full list, not the filtered grid, so an export still happens
                // when the filter hides every row.
                if (_allLevels.Count == 0)
                {
                    MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The suggested file name includes the time down to the second, so exports made at
                // different times get different default names.
                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "Excel fájl (*.xlsx)|*.xlsx",
                    FileName = $"Összesítő_szintek_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                    Title = "Excel export mentése"
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                // ClosedXML munkafüzet létrehozása
                using var workbook = new ClosedXML.Excel.XLWorkbook();
                // This sheet name is the exact one the import looks for.
                var worksheet = workbook.Worksheets.Add("Összesítő szintek");

                // Fejlécek
                worksheet.Cell(1, 1).Value = "Számlaszám";
                // These header texts, together with the cell above, must match letter for letter
                // what the import checks in row 1.
                worksheet.Cell(1, 2).Value = "Megnevezés";

                // Fejléc formázás
                var headerRange = worksheet.Range(1, 1, 1, 2);
                headerRange.Style.Font.Bold = true;
                headerRange.Style.Font.FontSize = 11;
                headerRange.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#7C3AED");
                headerRange.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                headerRange.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
                headerRange.Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Center;
                worksheet.Row(1).Height = 25;

                int row = 2;
                // Rows are sorted again in memory, one per level starting under the header. Each
                // gets a thin bottom border.
                foreach (var item in _allLevels.OrderBy(x => x.Szamlaszam))
                {
                    worksheet.Cell(row, 1).Value = item.Szamlaszam;
                    worksheet.Cell(row, 2).Value = item.Nev;

                    var rowRange = worksheet.Range(row, 1, row, 2);
                    rowRange.Style.Border.BottomBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
                    rowRange.Style.Border.BottomBorderColor = ClosedXML.Excel.XLColor.FromHtml("#E5E7EB");

                    row++;
                }

                // Oszlopszélességek
                worksheet.Column(1).Width = 20;
                worksheet.Column(2).Width = 50;

                // Border
                var dataRange = worksheet.Range(1, 1, row - 1, 2);
                // After the loop, row points one past the last written row, so the range from row
                // 1 to row-1 covers the header and all data. Example: 3 levels fill rows 2 to 4,
                // row ends at 5, and the outline spans rows 1 to 4.
                dataRange.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Medium;
                dataRange.Style.Border.OutsideBorderColor = ClosedXML.Excel.XLColor.FromHtml("#D1D5DB");

                // Első sor (fejléc) rögzítése
                worksheet.SheetView.FreezeRows(1);

                // Mentés
                workbook.SaveAs(saveFileDialog.FileName);

                // The reported count is the full list size, which equals the number of data rows
                // written.
                if (MessageBox.Show($"Az Excel fájl sikeresen létrehozva:\n{saveFileDialog.FileName}\n\n" +
                    $"Exportált sorok: {_allLevels.Count}\n\n" +
                    "Szeretné megnyitni a fájlt?", "Siker", 
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // A separate try, so failing to open the file reports only that and not an
                    // export error. UseShellExecute opens the file with the program registered for
                    // .xlsx.
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = saveFileDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception openEx)
                    {
                        MessageBox.Show($"Nem sikerült megnyitni a fájlt:\n\n{openEx.Message}", 
                            "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba történt az Excel export során:\n\n{ex.Message}", "Hiba", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the sheet, checks its name and headers, and collects rows until three blank rows
        /// in a row. After confirmation it replaces the whole table in one transaction. The
        /// database is untouched until every row has passed validation.
        /// </summary>
        private void BtnImportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "Excel fájl (*.xlsx)|*.xlsx",
                    Title = "Excel import betöltése"
                };

                if (openFileDialog.ShowDialog() != true)
                    return;

                using var workbook = new ClosedXML.Excel.XLWorkbook(openFileDialog.FileName);

                // Only a sheet with exactly this name is accepted, which is the name the export
                // writes.
                if (!workbook.Worksheets.Contains("Összesítő szintek"))
                {
                    MessageBox.Show(
                        "Érvénytelen Excel fájl!\n\nA munkalap neve nem megfelelő.\n" +
                        "Várt munkalap név: 'Összesítő szintek'\n\n" +
                        "Kérjük, használjon exportált Excel fájlt!",
                        "Validációs hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var worksheet = workbook.Worksheet("Összesítő szintek");

                // Fejlécek ellenőrzése
                var header1 = worksheet.Cell(1, 1).GetString();
                var header2 = worksheet.Cell(1, 2).GetString();

                // The comparison is exact and case-sensitive. Extra spaces in a header cell make
                // the file fail validation.
                if (header1 != "Számlaszám" || header2 != "Megnevezés")
                {
                    MessageBox.Show(
                        "Érvénytelen Excel fájl!\n\nAz oszlop fejlécek nem megfelelőek.\n" +
                        $"Talált fejlécek: '{header1}', '{header2}'\n" +
                        "Várt fejlécek: 'Számlaszám', 'Megnevezés'\n\n" +
                        "Kérjük, használjon exportált Excel fájlt!",
                        "Validációs hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var importedLevels = new List<SummaryLevel>();
                int row = 2;
                int emptyRowCount = 0;

                // Reading stops after three consecutive blank rows. Example: data in rows 2 to 10
                // and nothing after stops the loop once rows 11, 12 and 13 are read. A gap of one
                // or two blank rows inside the data is skipped, and reading goes on.
                while (emptyRowCount < 3)
                {
                    var szamlaszam = worksheet.Cell(row, 1).GetString().Trim();
                    var nev = worksheet.Cell(row, 2).GetString().Trim();

                    if (string.IsNullOrWhiteSpace(szamlaszam) && string.IsNullOrWhiteSpace(nev))
                    {
                        emptyRowCount++;
                        row++;
                        continue;
                    }
                    else
                    {
                        // Any non-blank row resets the counter, so only three blank rows in
                        // succession end the scan.
                        emptyRowCount = 0;
                    }

                    // A row that has a name but no account number aborts the whole import. Nothing
                    // has been written at this point.
                    if (string.IsNullOrWhiteSpace(szamlaszam))
                    {
                        MessageBox.Show(
                            $"Érvénytelen adat a(z) {row}. sorban!\n\n" +
                            "A számlaszám nem lehet üres.",
                            "Validációs hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The sheet carries no sorrend column, so imported rows always get NULL there.
                    importedLevels.Add(new SummaryLevel
                    {
                        Szamlaszam = szamlaszam,
                        Nev = nev,
                        Sorrend = null
                    });

                    row++;
                }

                // Reached, for example, when rows 2 to 4 are all blank, so the loop ended without
                // collecting anything.
                if (importedLevels.Count == 0)
                {
                    MessageBox.Show("Az Excel fájl nem tartalmaz importálható adatokat!", 
                        "Nincs adat", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var result = MessageBox.Show(
                    $"Összesítő szintek importálása\n\n" +
                    $"Importálandó rekordok: {importedLevels.Count} db\n\n" +
                    "FIGYELEM: Az importálás törli az összes meglévő összesítő szintet,\n" +
                    "és helyettesíti őket az Excel fájlban található adatokkal!\n\n" +
                    "Folytatja az importálást?",
                    "Megerősítés",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                    return;

                using var conn = DatabaseConnectionHelper.CreateConnection(AppSettings.Instance.OpenCompanyFilePath);
                // The transaction makes the delete and all inserts succeed or fail together. If
                // one insert throws, the rollback keeps the previous rows.
                using var transaction = conn.BeginTransaction();

                try
                {
                    using var deleteCmd = conn.CreateCommand();
                    deleteCmd.Transaction = transaction;
                    deleteCmd.CommandText = "DELETE FROM auditxml_osszesito_szintek";
                    deleteCmd.ExecuteNonQuery();

                    int importedCount = 0;
                    foreach (var item in importedLevels)
                    {
                        // A fresh command per row, each bound to the transaction so its insert
                        // belongs to it.
                        using var insertCmd = conn.CreateCommand();
                        insertCmd.Transaction = transaction;
                        insertCmd.CommandText = @"
                            INSERT INTO auditxml_osszesito_szintek (szamlaszam, nev, sorrend) 
                            VALUES (?, ?, ?)";
                        insertCmd.Parameters.Add(new DuckDBParameter(item.Szamlaszam));
                        insertCmd.Parameters.Add(new DuckDBParameter(item.Nev));
                        insertCmd.Parameters.Add(new DuckDBParameter(DBNull.Value));
                        insertCmd.ExecuteNonQuery();
                        importedCount++;
                    }

                    // Committed only after every insert has succeeded.
                    transaction.Commit();

                    MessageBox.Show(
                        $"Import sikeres!\n\n" +
                        $"Importált rekordok: {importedCount} db\n" +
                        $"Fájl: {System.IO.Path.GetFileName(openFileDialog.FileName)}",
                        "Siker",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    // Reloads after the commit, then resets the editor, because the earlier
                    // selection may no longer exist.
                    LoadData();
                    BtnNew_Click(null!, null!);
                }
                catch (Exception ex)
                {
                    // Rolls back first, then rethrows with the cause kept as the inner exception.
                    // The outer catch shows the message.
                    transaction.Rollback();
                    throw new Exception("Adatbázis hiba az import során: " + ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                // Catches file, validation and database errors alike, including the rethrown
                // transaction failure.
                MessageBox.Show($"Hiba történt az Excel import során:\n\n{ex.Message}", "Hiba", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ========== PDF KEZELÉS ==========

        private void BtnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // As in the Excel export, the check uses the full list rather than the filtered
                // grid.
                if (_allLevels.Count == 0)
                {
                    MessageBox.Show("Nincs exportálható adat!", "Figyelmeztetés", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var saveFileDialog = new SaveFileDialog
                {
                    Filter = "PDF fájl (*.pdf)|*.pdf",
                    FileName = $"Összesítő_szintek_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
                    Title = "PDF export mentése"
                };

                if (saveFileDialog.ShowDialog() != true)
                    return;

                // ToString(3) keeps major, minor and build. "1.0.0" is used when the assembly has
                // no version.
                var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
                var appSettings = AppSettings.Instance;

                // PDF dokumentum létrehozása
                var document = Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // A4 with 40-point margins. Text defaults to 9-point Arial unless a call
                        // below sets its own size.
                        page.Size(PageSizes.A4);
                        page.Margin(40);
                        page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Arial"));

                        // ===== FEJLÉC =====
                        page.Header().Column(column =>
                        {
                            column.Item().Row(row =>
                            {
                                // Bal oldal: Cím
                                row.RelativeItem().Column(titleColumn =>
                                {
                                    titleColumn.Item().Text("Összesítő szintek")
                                        .FontSize(18).Bold().FontColor("#7C3AED");
                                    titleColumn.Item().PaddingTop(2).Text("Számlaszám összesítő szintek listája")
                                        .FontSize(9).FontColor(Colors.Grey.Darken2);
                                });

                                // Jobb oldal: Cég információk
                                row.AutoItem().PaddingLeft(20).AlignRight().Column(infoColumn =>
                                {
                                    // The company name and tax number are printed only when
                                    // company info is loaded. The export time line below is always
                                    // printed.
                                    if (appSettings.OpenCompanyInfo != null)
                                    {
                                        infoColumn.Item().AlignRight().Text(appSettings.OpenCompanyInfo.Cegnev)
                                            .FontSize(10).Bold().FontColor(Colors.Grey.Darken3);
                                        infoColumn.Item().AlignRight().Text($"Adószám: {appSettings.OpenCompanyInfo.Adoszam}")
                                            .FontSize(8).FontColor(Colors.Grey.Darken1);
                                    }
                                    // The page header repeats on every page, so each page carries
                                    // this export time.
                                    infoColumn.Item().PaddingTop(2).AlignRight()
                                        .Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                        .FontSize(7).FontColor(Colors.Grey.Medium);
                                });
                            });

                            // Vonal
                            column.Item().PaddingTop(8).PaddingBottom(4)
                                .LineHorizontal(1)
                                .LineColor("#7C3AED");
                        });

                        // ===== TARTALOM =====
                        page.Content().PaddingTop(8).Column(column =>
                        {
                            column.Item().Table(table =>
                            {
                                // Oszlopok definiálása
                                table.ColumnsDefinition(columns =>
                                {
                                    // Relative widths 2 and 5 split the width inside the margins
                                    // into two sevenths for the account number and five sevenths
                                    // for the name.
                                    columns.RelativeColumn(2);   // Számlaszám
                                    columns.RelativeColumn(5);   // Megnevezés
                                });

                                // Fejléc
                                table.Header(header =>
                                {
                                    // Table header cells are repeated at the top of every page
                                    // when the table runs over several pages.
                                    header.Cell().BorderBottom(2).BorderColor("#7C3AED")
                                        .PaddingVertical(6).PaddingHorizontal(8)
                                        .Text("Számlaszám").SemiBold().FontSize(9);

                                    header.Cell().BorderBottom(2).BorderColor("#7C3AED")
                                        .PaddingVertical(6).PaddingHorizontal(8)
                                        .Text("Megnevezés").SemiBold().FontSize(9);
                                });

                                // Adatsorok
                                foreach (var item in _allLevels.OrderBy(x => x.Szamlaszam))
                                {
                                    // Cells fill left to right across the two columns, so each
                                    // pair of cells forms one row. The sort order is the same as
                                    // in the Excel export.
                                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                        .PaddingVertical(4).PaddingHorizontal(8)
                                        .Text(item.Szamlaszam).FontSize(8);

                                    table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3)
                                        .PaddingVertical(4).PaddingHorizontal(8)
                                        .Text(item.Nev).FontSize(8);
                                }

                                // Összesítő sor
                                table.Cell().Background("#7C3AED")
                                    .PaddingVertical(8).PaddingHorizontal(8)
                                    .Text($"Összesen: {_allLevels.Count} db")
                                    .FontSize(9).Bold().FontColor(Colors.White);
                                // The empty second cell completes the summary row, so the colored
                                // band spans both columns.
                                table.Cell().Background("#7C3AED")
                                    .PaddingVertical(8).PaddingHorizontal(8)
                                    .Text("")
                                    .FontColor(Colors.White);
                            });
                        });

                        // ===== LÁBLÉC =====
                        page.Footer().BorderTop(1).BorderColor(Colors.Grey.Lighten2)
                            .PaddingTop(8).Row(row =>
                            {
                                row.RelativeItem().AlignLeft()
                                    .Text($"Business Data Wizard v{version}")
                                    .FontSize(7).FontColor(Colors.Grey.Medium);
                                // Renders "Oldal n / m" from QuestPDF's current-page and
                                // total-pages placeholders, filled in when the document is
                                // generated.
                                row.RelativeItem().AlignCenter().Text(text =>
                                {
                                    text.Span("Oldal ");
                                    text.CurrentPageNumber();
                                    text.Span(" / ");
                                    text.TotalPages();
                                });
                                row.RelativeItem().AlignRight()
                                    .Text($"{DateTime.Now:yyyy. MM. dd.}")
                                    .FontSize(7).FontColor(Colors.Grey.Medium);
                            });
                    });
                });

                // PDF mentése
                document.GeneratePdf(saveFileDialog.FileName);

                // As after the Excel export, the user is asked whether to open the new file.
                if (MessageBox.Show($"A PDF fájl sikeresen létrehozva:\n{saveFileDialog.FileName}\n\n" +
                    $"Exportált sorok: {_allLevels.Count}\n\n" +
                    "Szeretné megnyitni a fájlt?", "Siker", 
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // Kept apart from the outer try, so a failed open is reported as a warning and
                    // not as a PDF export failure.
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = saveFileDialog.FileName,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception openEx)
                    {
                        MessageBox.Show($"Nem sikerült megnyitni a fájlt:\n\n{openEx.Message}", 
                            "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches errors from building and writing the PDF, including a file that cannot
                // be written.
                MessageBox.Show($"Hiba történt a PDF export során:\n\n{ex.Message}", 
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
