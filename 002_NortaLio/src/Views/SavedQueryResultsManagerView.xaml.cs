/*
 * Lists saved query results from a database file in a grid and lets the user filter, open, edit,
 * rerun, favorite and delete them. Every filter change calls LoadSavedQueries, which reads all
 * filter controls, asks SavedQueryResultService for a fresh list and rebinds the grid. Edits and
 * deletions reload the list the same way. Actions work on the grid's selected row and pass its Id,
 * plus the database path fixed at construction, to the service or to a child window. Service
 * failures are caught per action and shown in a message box, so the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;

namespace NortaLio.Views
{
    /// <summary>
    /// Mentett lekérdezések kezelése - modern fájl böngésző
    /// </summary>
    public partial class SavedQueryResultsManagerView : Window, IContextHelpProvider
    {
        /// <summary>
        /// Help location opened both by F1 and by the Help button, and exposed through
        /// IContextHelpProvider.
        /// </summary>
        public string DocumentationPath => "lekerdezesek/saved_query_results_manager/";

        /// <summary>
        /// Database file path passed unchanged to every service call and child window; it is set
        /// once in the constructor.
        /// </summary>
        private readonly string _databasePath;
        private readonly SavedQueryResultService _service;
        /// <summary>
        /// Both lists are replaced, not modified, on each load. _filteredResults is a separate copy
        /// of _allResults and is the one bound to the grid, so the two hold the same items after
        /// every load.
        /// </summary>
        private List<SavedQueryResultInfo> _allResults = new();
        private List<SavedQueryResultInfo> _filteredResults = new();

        public SavedQueryResultsManagerView(string databasePath)
        {
            // The controls must exist before LoadSavedQueries reads them, so the first load runs
            // after InitializeComponent and after _service is created.
            InitializeComponent();
            _databasePath = databasePath;
            _service = new SavedQueryResultService();

            // F1 billentyű kezelése
            PreviewKeyDown += SavedQueryResultsManagerView_PreviewKeyDown;

            LoadSavedQueries();
        }

        /// <summary>
        /// PreviewKeyDown tunnels from the window down to the focused control, so F1 reaches this
        /// handler even when a child has focus; marking it handled stops it from going further.
        /// </summary>
        private void SavedQueryResultsManagerView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                DocumentationHelper.Open(DocumentationPath);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Rebuilds the list from the database using the current filter controls; it runs at
        /// startup, after every filter change, and after an edit or a delete.
        /// </summary>
        private void LoadSavedQueries()
        {
            try
            {
                // The wait cursor is cleared on both the success path and the error path. The
                // search text, combo index and favorites checkbox are read fresh on each call. The
                // favorites box yields true or null, never false. Blank or whitespace-only search
                // text becomes null, and other text is trimmed, e.g. "  abc " becomes "abc".
                Mouse.OverrideCursor = Cursors.Wait;

                // Szűrés forrás típus alapján
                DataSourceType? dataSourceFilter = null;
                // Index 0, or any index outside 1 to 3 (such as -1 when nothing is selected),
                // leaves the source filter null. Indexes 1, 2 and 3 map to AuditXML, NAVHeader and
                // NAVFull in that order, so the combo's item order must match.
                if (cmbDataSourceFilter.SelectedIndex == 1)
                    dataSourceFilter = DataSourceType.AuditXML;
                else if (cmbDataSourceFilter.SelectedIndex == 2)
                    dataSourceFilter = DataSourceType.NAVHeader;
                else if (cmbDataSourceFilter.SelectedIndex == 3)
                    dataSourceFilter = DataSourceType.NAVFull;

                // Szűrés kedvenc alapján
                bool? isFavoriteFilter = chkFavoritesOnly.IsChecked == true ? true : null;

                // Keresési szöveg
                string? searchText = string.IsNullOrWhiteSpace(txtSearch.Text) ? null : txtSearch.Text.Trim();

                // Lekérdezések betöltése
                _allResults = _service.ListSavedQueryResults(_databasePath, dataSourceFilter, isFavoriteFilter, searchText);
                // The grid gets a new list instance on each load, so setting ItemsSource makes it
                // show the fresh items.
                _filteredResults = new List<SavedQueryResultInfo>(_allResults);

                // DataGrid frissítése
                dgSavedQueries.ItemsSource = _filteredResults;

                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba a mentett lekérdezések betöltése során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs on every text change, so each keystroke queries the service again.
        /// </summary>
        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            LoadSavedQueries();
        }

        private void CmbDataSourceFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This handler can fire while InitializeComponent is still building the window, before
            // the grid field is set. The check skips that early load, and the constructor's own
            // call does the first one.
            if (dgSavedQueries != null)
            {
                LoadSavedQueries();
            }
        }

        private void ChkFavoritesOnly_Checked(object sender, RoutedEventArgs e)
        {
            LoadSavedQueries();
        }

        private void ChkFavoritesOnly_Unchecked(object sender, RoutedEventArgs e)
        {
            LoadSavedQueries();
        }

        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Resetting the controls can raise their own change handlers, which reload the list
            // already. The final call covers the case where every control was already at its
            // default and no handler fired.
            txtSearch.Text = "";
            cmbDataSourceFilter.SelectedIndex = 0;
            chkFavoritesOnly.IsChecked = false;
            LoadSavedQueries();
        }

        private void ChkFavorite_Checked(object sender, RoutedEventArgs e)
        {
            // The row's Id is expected as a boxed long in the checkbox Tag; any other Tag type,
            // such as an int, makes the handler do nothing. The list is not reloaded afterwards,
            // so with the favorites-only filter on, an unticked row stays visible until the next
            // load.
            if (sender is CheckBox chk && chk.Tag is long id)
            {
                try
                {
                    _service.UpdateFavoriteStatus(_databasePath, id, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Hiba a kedvenc státusz frissítése során:\n\n{ex.Message}",
                        "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ChkFavorite_Unchecked(object sender, RoutedEventArgs e)
        {
            // Same Tag rule as the Checked handler, but writing false instead of true.
            if (sender is CheckBox chk && chk.Tag is long id)
            {
                try
                {
                    _service.UpdateFavoriteStatus(_databasePath, id, false);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Hiba a kedvenc státusz frissítése során:\n\n{ex.Message}",
                        "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Fetches the full saved record by Id, rather than passing the grid row object, and hands
        /// it to QueryConditionLoader with this window as owner.
        /// </summary>
        private void BtnRerunQuery_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = dgSavedQueries.SelectedItem as SavedQueryResultInfo;
            if (selectedItem == null)
            {
                MessageBox.Show("Válasszon ki egy mentést az újrafuttatáshoz!", "Nincs kiválasztva",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Query teljes adatainak lekérése
                var queryInfo = _service.GetQueryResultInfo(_databasePath, selectedItem.Id);
                // A null record ends the action without any message.
                if (queryInfo == null)
                    return;

                QueryConditionLoader.OpenWithConditions(queryInfo, _databasePath, this);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba az újrafuttatás során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = dgSavedQueries.SelectedItem as SavedQueryResultInfo;
            if (selectedItem != null)
            {
                OpenQueryResult(selectedItem);
            }
            else
            {
                MessageBox.Show("Válasszon ki egy mentett lekérdezést!", "Nincs kiválasztva",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = dgSavedQueries.SelectedItem as SavedQueryResultInfo;
            if (selectedItem != null)
            {
                EditQueryResult(selectedItem);
            }
            else
            {
                MessageBox.Show("Válasszon ki egy mentett lekérdezést szerkesztéshez!", "Nincs kiválasztva",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Opens SaveQueryResultDialog in edit mode, prefilled from the row. The whole saved result
        /// is loaded only to read its column names, which are passed as AvailableColumns. On OK,
        /// the description, value column, group-by column and tags are written back; the name is
        /// given to the dialog but not passed to UpdateQueryMetadata. A failure in loading, in the
        /// dialog or in the update shows one error message and skips the reload.
        /// </summary>
        private void EditQueryResult(SavedQueryResultInfo queryInfo)
        {
            try
            {
                // Betöltjük a mentett eredményt, hogy megkapjuk az oszlopneveket
                var existingData = _service.LoadQueryResult(_databasePath, queryInfo.Id);
                var availableColumns = existingData.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

                // Dialógus megnyitása szerkesztő módban
                var dialog = new SaveQueryResultDialog
                {
                    Owner = this,
                    DataSourceType = queryInfo.DataSource,
                    AvailableColumns = availableColumns,
                    DatabasePath = _databasePath,
                    IsEditMode = true,
                    ExistingQueryId = queryInfo.Id,
                    ExistingName = queryInfo.Name,
                    ExistingDescription = queryInfo.Description,
                    ExistingValueColumn = queryInfo.ValueColumnName,
                    ExistingGroupByColumn = queryInfo.GroupByColumnName,
                    ExistingTags = queryInfo.Tags
                };

                var result = dialog.ShowDialog();
                // ShowDialog returns a nullable bool, and only an explicit true counts as
                // confirmation, so cancelling or closing the dialog leaves the stored data
                // unchanged.
                if (result == true)
                {
                    // Frissítés az adatbázisban
                    _service.UpdateQueryMetadata(
                        _databasePath,
                        queryInfo.Id,
                        dialog.Description,
                        dialog.ValueColumnName,
                        dialog.GroupByColumnName,
                        dialog.Tags
                    );

                    MessageBox.Show("A mentett lekérdezés sikeresen frissítve!",
                        "Siker", MessageBoxButton.OK, MessageBoxImage.Information);

                    // Lista frissítése
                    LoadSavedQueries();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Hiba a szerkesztés során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the selected row; a double click while nothing is selected does nothing.
        /// </summary>
        private void DgSavedQueries_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selectedItem = dgSavedQueries.SelectedItem as SavedQueryResultInfo;
            if (selectedItem != null)
            {
                OpenQueryResult(selectedItem);
            }
        }

        /// <summary>
        /// Loads the stored result table by Id and shows it in a modal viewer owned by this window,
        /// which stays open behind it.
        /// </summary>
        private void OpenQueryResult(SavedQueryResultInfo queryInfo)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                // Eredmény betöltése
                var result = _service.LoadQueryResult(_databasePath, queryInfo.Id);

                // The wait cursor is cleared before the modal viewer opens; left set, it would
                // stay over the viewer for as long as the viewer is open.
                Mouse.OverrideCursor = null;

                // Dialog megnyitása
                // FIGYELEM: NE zárjuk be ezt az ablakot - ez frissítené a jelenlegi DataGrid-et!
                // A felhasználó manuálisan zárja be: X gomb vagy Bezárás gomb
                var viewerDialog = new SavedQueryResultViewerView(queryInfo, result)
                {
                    Owner = this
                };
                // ShowDialog blocks until the viewer closes; afterwards this window is neither
                // closed nor reloaded, so the grid is left as it was.
                viewerDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show($"Hiba a mentett lekérdezés megnyitása során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var selectedItem = dgSavedQueries.SelectedItem as SavedQueryResultInfo;
            if (selectedItem != null)
            {
                // The confirmation shows RowCount with the N0 format, meaning current-culture
                // thousands separators and no decimals, e.g. 12345 as 12,345 under an English
                // culture.
                var result = MessageBox.Show(
                    $"Biztosan törölni szeretné a következő mentett lekérdezést?\n\n" +
                    $"Név: {selectedItem.Name}\n" +
                    $"Létrehozva: {selectedItem.CreatedAtFormatted}\n" +
                    $"Sorok száma: {selectedItem.RowCount:N0}",
                    "Törlés megerősítése",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        // On success the list is reloaded so the deleted row disappears; on
                        // failure the grid is left unchanged.
                        _service.DeleteQueryResult(_databasePath, selectedItem.Id);
                        MessageBox.Show("A mentett lekérdezés sikeresen törölve!",
                            "Siker", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadSavedQueries();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Hiba a törlés során:\n\n{ex.Message}",
                            "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                MessageBox.Show("Válasszon ki egy mentett lekérdezést!", "Nincs kiválasztva",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(DocumentationPath);
        }
    }
}
