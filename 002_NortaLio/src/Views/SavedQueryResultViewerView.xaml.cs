/*
 * Shows a saved query's stored result table in a window and offers export, rerun and navigation
 * from it. LoadData fills the header texts from the query info, then GenerateColumns builds grid
 * columns from the field definitions of the query's data source, keeping only those the DataTable
 * really contains and formatting them by data type. The Excel export uses the same field
 * definitions to map column names to Excel header names. Rerun and double-click navigation both
 * read the open company file path from AppSettings and stop when it is empty. ColumnDisplayItem
 * pairs a technical name with a display name and shows the display name through ToString.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using NortaLio.Models;
using NortaLio.Helpers;

namespace NortaLio.Views
{
    public partial class SavedQueryResultViewerView : Window
    {
        /// <summary>
        /// Holds the saved query's name, description, data source type, creation time and row
        /// count; it is read by the header, the column builder, the export and the rerun.
        /// </summary>
        private readonly SavedQueryResultInfo _queryInfo;
        /// <summary>
        /// The grid binds to this table's DefaultView, and only its column names decide which
        /// defined columns appear.
        /// </summary>
        private readonly DataTable _resultData;

        //
        // KONSTRUKTOR ÉS ADATBETÖLTÉS
        //
        public SavedQueryResultViewerView(SavedQueryResultInfo queryInfo, DataTable resultData)
        {
            // Must run before LoadData, because LoadData writes into named controls such as
            // txtQueryName and dgResults that only exist after initialization.
            InitializeComponent();
            _queryInfo = queryInfo;
            _resultData = resultData;
            LoadData();
        }

        //
        // ADATOK BETÖLTÉSE
        //
        private void LoadData()
        {
            // Fejléc információk
            txtQueryName.Text = _queryInfo.Name;
            // A null, empty or whitespace description is replaced by placeholder text in the
            // header. The export instead leaves such a description out.
            txtQueryDescription.Text = string.IsNullOrWhiteSpace(_queryInfo.Description)
                ? "Nincs leírás"
                : _queryInfo.Description;
            txtDataSource.Text = _queryInfo.DataSourceDisplayName;
            txtCreatedAt.Text = $"Létrehozva: {_queryInfo.CreatedAtFormatted}";
            // N0 adds group separators and no decimals, so 12345 shows as 12,345 under an en-US
            // culture.
            txtRowCount.Text = $"{_queryInfo.RowCount:N0} sor";

            // Window cím
            Title = $"Mentett lekérdezés: {_queryInfo.Name}";

            // Oszlopok generálása
            GenerateColumns();

            // Adatok megjelenítése
            dgResults.ItemsSource = _resultData.DefaultView;
        }

        //
        // EXCEL EXPORT - Gomb kezelő
        //
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The timestamp down to the second in the default name gives repeated exports of
                // the same query distinct names. With OverwritePrompt off, the dialog does not ask
                // before an existing file is chosen.
                var saveDialog = new SaveFileDialog
                {
                    Filter = "Excel fájl (*.xlsx)|*.xlsx",
                    FileName = $"{_queryInfo.Name}_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
                    Title = "Excel export mentése",
                    OverwritePrompt = false
                };

                // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or
                // null) ends the handler without exporting.
                if (saveDialog.ShowDialog() != true)
                    return;

                var filePath = saveDialog.FileName;

                // Headers definíció
                var columnDefs = _queryInfo.DataSource switch
                {
                    DataSourceType.AuditXML => QueryFieldDefinitions.GetAuditXmlFields(),
                    DataSourceType.NAVHeader => QueryFieldDefinitions.GetNavHeaderFields(),
                    DataSourceType.NAVFull => QueryFieldDefinitions.GetNavFullFields(),
                    _ => QueryFieldDefinitions.GetAuditXmlFields()
                };

                // Maps each technical column name to its Excel header. Indexer assignment means a
                // duplicated ColumnName keeps the last definition instead of throwing.
                var headers = new Dictionary<string, string>();
                foreach (var col in columnDefs)
                {
                    headers[col.ColumnName] = col.ExcelFieldName;
                }

                // Leírás
                var notes = new List<string>
                {
                    $"Adatforrás: {_queryInfo.DataSourceDisplayName}",
                    $"Létrehozva: {_queryInfo.CreatedAtFormatted}"
                };

                // The description line is added only when it has text, so blank descriptions
                // produce just the two fixed note lines.
                if (!string.IsNullOrWhiteSpace(_queryInfo.Description))
                    notes.Add($"Leírás: {_queryInfo.Description}");

                // Passes the whole result table, the chosen path, the query name, the note lines
                // and the header map to the export service in a single call.
                ExcelExportService.ExportDataTable(
                    this,
                    _resultData,
                    filePath,
                    _queryInfo.Name,
                    "Mentett lekérdezés eredménye",
                    notes,
                    headers,
                    "Adatok");
            }
            catch (Exception ex)
            {
                // Any exception from building the dialog or from the export is shown as an error
                // box, and the window stays open.
                MessageBox.Show($"Hiba történt az Excel export során:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        //
        // VISSZAUGRÁS FORRÁS EGYSÉGRE
        //
        private void DgResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Unlike the rerun button, a missing company file makes the double-click do nothing
            // silently. The ?? "" turns null into empty, so one check covers both cases.
            var appSettings = AppSettings.Instance;
            var dbPath = appSettings.OpenCompanyFilePath ?? "";
            if (string.IsNullOrEmpty(dbPath)) return;

            // Navigation is delegated with the grid, the event args and the database path.
            DataGridNavigationHelper.HandleDoubleClick(dgResults, e, dbPath);
        }

        //
        // LEKÉRDEZÉS ÚJRAFUTTATÁSA
        //
        private void BtnRerunQuery_Click(object sender, RoutedEventArgs e)
        {
            var appSettings = AppSettings.Instance;
            var dbPath = appSettings.OpenCompanyFilePath ?? "";

            // Rerunning needs an open database, so a null or empty path ends the handler with a
            // warning box.
            if (string.IsNullOrEmpty(dbPath))
            {
                MessageBox.Show(
                    "Nincs megnyitott adatbázis.",
                    "Hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Query automatikus futtatása a mentett feltételekkel
            QueryConditionLoader.OpenWithConditions(_queryInfo, dbPath, this);
        }

        //
        // BEZÁRÁS
        //
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //
        // OSZLOPOK GENERÁLÁSA - QueryField metadata alapján
        //
        private void GenerateColumns()
        {
            // Határozzuk meg a data source-hoz tartozó oszlopokat
            List<QueryField> columnDefs = _queryInfo.DataSource switch
            {
                DataSourceType.AuditXML => QueryFieldDefinitions.GetAuditXmlFields(),
                DataSourceType.NAVHeader => QueryFieldDefinitions.GetNavHeaderFields(),
                DataSourceType.NAVFull => QueryFieldDefinitions.GetNavFullFields(),
                _ => QueryFieldDefinitions.GetAuditXmlFields()
            };

            // Szűrjük a tényleges DataTable oszlopaira
            var actualColumns = new HashSet<string>(
                _resultData.Columns.Cast<DataColumn>().Select(c => c.ColumnName));

            // Oszlopok generálása a metadata alapján
            dgResults.Columns.Clear();

            // Columns follow the definition order, not the DataTable's order. A DataTable column
            // with no matching definition is never shown.
            foreach (var fieldDef in columnDefs)
            {
                // Definitions whose column is absent from this result are skipped, so results
                // saved with fewer fields still load.
                if (!actualColumns.Contains(fieldDef.ColumnName))
                    continue; // Hiányzó oszlop - kihagyás

                // The binding path is the raw column name, which resolves against each DataRowView
                // of the bound DefaultView. Auto width sizes to header and cell content.
                var column = new DataGridTextColumn
                {
                    Header = fieldDef.DisplayName,
                    Binding = new Binding(fieldDef.ColumnName),
                    Width = DataGridLength.Auto
                };

                // Formázás a DataType alapján
                ApplyColumnFormatting(column, fieldDef);

                dgResults.Columns.Add(column);
            }
        }

        //
        // OSZLOP FORMÁZÁS - DataType alapján
        //
        private void ApplyColumnFormatting(DataGridTextColumn column, QueryField field)
        {
            // Binding is typed as BindingBase, so StringFormat can be set only after this pattern
            // check succeeds.
            if (column.Binding is not Binding binding)
                return;

            switch (field.DataType)
            {
                // Amounts show two decimals with group separators, so 1234.5 shows as 1,234.50
                // under an en-US culture, right-aligned in a bold fixed-width font.
                case FieldDataType.Decimal:
                    binding.StringFormat = "N2";
                    column.ElementStyle = CreateStyle(horizontalAlignment: HorizontalAlignment.Right,
                                                       fontWeight: FontWeights.Bold,
                                                       fontFamily: "Consolas");
                    break;

                case FieldDataType.Integer:
                    binding.StringFormat = "N0";
                    column.ElementStyle = CreateStyle(horizontalAlignment: HorizontalAlignment.Right);
                    break;

                // Date and Timestamp share one case: a timestamp's time part is hidden by the
                // date-only format.
                case FieldDataType.Date:
                case FieldDataType.Timestamp:
                    binding.StringFormat = "yyyy-MM-dd";
                    column.ElementStyle = CreateStyle(horizontalAlignment: HorizontalAlignment.Center,
                                                       fontFamily: "Consolas");
                    break;

                // String and any type not listed here keep the default text column look.
                case FieldDataType.String:
                    // Szöveg: alapértelmezett formázás
                    break;
            }
        }

        //
        // STÍLUS LÉTREHOZÁSA - TextBlock-hoz
        //
        private Style CreateStyle(HorizontalAlignment? horizontalAlignment = null,
                                   FontWeight? fontWeight = null,
                                   string? fontFamily = null)
        {
            // Targets TextBlock because a DataGridTextColumn's ElementStyle styles the TextBlock
            // shown in non-editing cells.
            var style = new Style(typeof(TextBlock));

            // Only the arguments that are given produce setters, so a call with no arguments
            // returns an empty style.
            if (horizontalAlignment.HasValue)
            {
                style.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, horizontalAlignment.Value));
            }

            if (fontWeight.HasValue)
            {
                style.Setters.Add(new Setter(TextBlock.FontWeightProperty, fontWeight.Value));
            }

            if (!string.IsNullOrEmpty(fontFamily))
            {
                // The family name string is wrapped in a FontFamily, since the property expects
                // that type rather than a string.
                style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new FontFamily(fontFamily)));
            }

            return style;
        }
    }

    //
    // AUXILIARY CLASS
    //
    public class ColumnDisplayItem
    {
        /// <summary>
        /// Both names default to empty strings, so ToString returns an empty string rather than
        /// null unless a property is set to null.
        /// </summary>
        public string TechnicalName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public override string ToString() => DisplayName;
    }
}
