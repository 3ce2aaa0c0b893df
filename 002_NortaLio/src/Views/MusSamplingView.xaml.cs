/*
 * Drives a WPF user control for Monetary Unit Sampling. It takes its view model from the
 * application's dependency-injection container and keeps two optional grid columns in step with
 * the view model's column settings. It exports the sample in three shapes. A three-sheet Excel
 * workbook holds the sample, the UEL error estimate and the AI analysis; a checklist workbook is
 * grouped by reporting key; a Word document comes from MusWordExportService. The Excel import
 * reads back audited amounts and notes from a workbook of the same layout, matching rows by the
 * SampleKey the export wrote, so the export's key format and the import's lookup must stay
 * identical.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;
using System.Diagnostics;
using ClosedXML.Excel;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace NortaLio.Views
{
    /// <summary>
    /// MUS (Monetary Unit Sampling) nézet — mintavételezés és exportálás.
    /// </summary>
    public partial class MusSamplingView : UserControl, IContextHelpProvider
    {
        /// <summary>
        /// The view model whose PropertyChanged event this view is subscribed to; kept so the
        /// handler can be detached on unload or before binding another instance.
        /// </summary>
        private MusSamplingViewModel? _boundViewModel;
        /// <summary>
        /// Relative help path passed to DocumentationHelper.Open by the help button; it also
        /// fulfils IContextHelpProvider.
        /// </summary>
        public string DocumentationPath => "elemzesek/mus/";

        public MusSamplingView()
        {
            InitializeComponent();
            // The view model is resolved from the container rather than from XAML, so it exists
            // before Loaded fires and can be bound straight away.
            DataContext = App.Current.Services.GetRequiredService<MusSamplingViewModel>();

            if (DataContext is MusSamplingViewModel vm)
                BindViewModel(vm);

            // Saved queries are loaded each time the control is loaded, and are awaited before
            // visibility is refreshed, so the columns reflect whatever settings the loaded data
            // brings.
            Loaded += async (s, e) =>
            {
                if (DataContext is MusSamplingViewModel viewModel)
                {
                    await viewModel.LoadSavedQueriesCommand.ExecuteAsync(null);
                    UpdateOptionalColumnsVisibility(viewModel);
                }
            };

            // Detaches the property handler so the view model, which comes from the container,
            // does not keep calling into an unloaded view.
            Unloaded += (_, _) =>
            {
                if (_boundViewModel is not null)
                    _boundViewModel.PropertyChanged -= OnViewModelPropertyChanged;
            };
        }

        /// <summary>
        /// Subscribes to the view model's property changes and applies the column visibility at
        /// once. The previous subscription is removed first, so binding twice never doubles the
        /// handler.
        /// </summary>
        private void BindViewModel(MusSamplingViewModel vm)
        {
            if (_boundViewModel is not null)
                _boundViewModel.PropertyChanged -= OnViewModelPropertyChanged;

            _boundViewModel = vm;
            _boundViewModel.PropertyChanged += OnViewModelPropertyChanged;
            UpdateOptionalColumnsVisibility(_boundViewModel);
        }

        /// <summary>
        /// Only the three properties that decide the optional columns trigger a refresh; every
        /// other property change is ignored.
        /// </summary>
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not MusSamplingViewModel vm)
                return;

            if (e.PropertyName is nameof(MusSamplingViewModel.IdentifierColumnName)
                or nameof(MusSamplingViewModel.UseReportingGroup)
                or nameof(MusSamplingViewModel.ReportingGroupColumnName))
            {
                UpdateOptionalColumnsVisibility(vm);
            }
        }

        /// <summary>
        /// The identifier column shows whenever an identifier column name is set. The
        /// reporting-group column needs both the flag and a non-blank name; for example,
        /// UseReportingGroup true with a blank name keeps it collapsed.
        /// </summary>
        private void UpdateOptionalColumnsVisibility(MusSamplingViewModel vm)
        {
            IdentifierValueColumn.Visibility = string.IsNullOrWhiteSpace(vm.IdentifierColumnName)
                ? Visibility.Collapsed
                : Visibility.Visible;

            ReportingGroupColumn.Visibility = vm.UseReportingGroup && !string.IsNullOrWhiteSpace(vm.ReportingGroupColumnName)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Closes whichever window hosts this control; if the control is not in a window, nothing
        /// happens.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Window? window = Window.GetWindow(this);
            window?.Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(DocumentationPath);
        }

        /// <summary>
        /// Opens the button's own context menu on a normal click and anchors it to the button;
        /// buttons without a menu do nothing.
        /// </summary>
        private void BtnActions_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu is not null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Opens the AI analysis window modelessly, owned by the host window and sharing this view
        /// model. When it closes, the owner is reactivated so focus returns to it.
        /// </summary>
        private void BtnAiAnalysis_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MusSamplingViewModel vm)
                return;

            Window? ownerWindow = Window.GetWindow(this);
            MusAiAnalysisWindow aiWindow = new(vm) { Owner = ownerWindow };
            aiWindow.Closed += (_, _) => ownerWindow?.Activate();
            aiWindow.Show();
        }

        /// <summary>
        /// Builds a three-sheet workbook: the sample, the UEL estimate and the AI text. It stops
        /// early if there are no sample items or the save dialog is cancelled.
        /// </summary>
        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MusSamplingViewModel vm || !vm.SampleItems.Any())
            {
                MessageBox.Show("Nincs exportálható adat.", "Figyelmeztetés",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string sampleCode = vm.CurrentSampleCode;
            // The timestamp has minute resolution, so two exports within the same minute propose
            // the same default file name.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
            SaveFileDialog saveDialog = new()
            {
                Title = "MUS minta exportálása Excel-be",
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"MUS_{sampleCode}_{timestamp}.xlsx"
            };

            if (saveDialog.ShowDialog() != true)
                return;

            // Source rows are needed only for the extra export fields. TryLoadExportSourceData has
            // already shown the reason when it returns null in that case, so the export is
            // abandoned silently here.
            DataTable? sourceData = TryLoadExportSourceData(vm);
            if (sourceData is null && !vm.UseGroupBy && vm.GetSelectedExportFieldNames().Count > 0)
                return;

            string aiText = GetAiAnalysisExportText(vm);

            List<ExcelExportSheetDefinition> sheets = new()
            {
                new ExcelExportSheetDefinition
                {
                    // The SampleKey column built here is what BtnImportExcel_Click searches for.
                    // The two unlocked columns are the ones the import reads back.
                    DataTable = BuildExportDataTable(vm, sourceData),
                    Title = "MUS – Monetary Unit Sampling minta",
                    SheetName = "MUS minta",
                    UnlockedColumns = new[] { "Vizsgált összeg (Ft)", "Könyvvizsgálói megjegyzés" },
                    IncludeHeaderBlock = false
                },
                new ExcelExportSheetDefinition
                {
                    DataTable = BuildUelExportDataTable(vm),
                    Title = "MUS – Hibabecslés / UEL",
                    SheetName = "Hibabecslés",
                    UnlockedColumns = Array.Empty<string>(),
                    PostProcessWorksheet = (worksheet, headerRow, firstDataRow, lastDataRow) =>
                        FormatUelWorksheet(worksheet, headerRow, firstDataRow, lastDataRow, vm),
                    IncludeHeaderBlock = false
                },
                new ExcelExportSheetDefinition
                {
                    DataTable = BuildAiAnalysisExportDataTable(aiText),
                    Title = "MUS – AI elemzés",
                    SheetName = "AI elemzés",
                    UnlockedColumns = Array.Empty<string>(),
                    PostProcessWorksheet = (worksheet, headerRow, firstDataRow, lastDataRow) =>
                        FormatAiAnalysisWorksheet(worksheet, headerRow, firstDataRow, lastDataRow, aiText),
                    IncludeHeaderBlock = false
                }
            };

            // ExcelExportService writes all three sheets to the chosen file and calls each sheet's
            // PostProcessWorksheet hook with the row positions it used.
            ExcelExportService.ExportWorkbook(Window.GetWindow(this), saveDialog.FileName, sheets);
        }

        /// <summary>
        /// Returns null without any message when grouping is on or no extra fields are selected,
        /// because neither case needs source rows. Otherwise it needs a selected saved query and an
        /// open company file. Any missing piece or load exception is reported to the user, and null
        /// is returned.
        /// </summary>
        private static DataTable? TryLoadExportSourceData(MusSamplingViewModel vm)
        {
            if (vm.UseGroupBy || vm.GetSelectedExportFieldNames().Count == 0)
                return null;

            SavedQueryResultInfo? sourceQueryResult = vm.SelectedSavedQueryResult;
            if (sourceQueryResult is null ||
                !AppSettings.Instance.HasOpenCompany ||
                string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                MessageBox.Show(
                    "Nem található a forrás lekérdezés, ezért az extra export mezők nem tölthetők be.",
                    "Hiányzó forrásadat",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            try
            {
                // Reloads the saved query result from the company file by id. Its row order is
                // what MusSampleItem.RowIndex is indexed against below.
                SavedQueryResultService queryService = new();
                return queryService.LoadQueryResult(
                    AppSettings.Instance.OpenCompanyFilePath,
                    sourceQueryResult.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Hiba történt a forrásadatok betöltésekor:\n\n" + ex.Message,
                    "Excel export hiba",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return null;
            }
        }

        /// <summary>
        /// Builds the sample sheet. Its fixed columns are SampleKey, row number, identifier or
        /// group key, then any selected source fields, then the amount, audit and note columns.
        /// Rows are added positionally, so the values list must be filled in exactly this column
        /// order.
        /// </summary>
        private static DataTable BuildExportDataTable(MusSamplingViewModel vm, DataTable? sourceData)
        {
            DataTable table = new();
            table.Columns.Add("SampleKey", typeof(string));
            table.Columns.Add("#", typeof(int));

            // When grouping by a column, the third column is named after it and holds the group
            // key; otherwise it gets a generic document/identifier heading.
            string firstColumnName = vm.UseGroupBy && !string.IsNullOrWhiteSpace(vm.GroupByColumnName)
                ? vm.GroupByColumnName
                : "Bizonylat / Azonosító";
            table.Columns.Add(firstColumnName, typeof(string));

            // Extra source fields are only exported for ungrouped samples, since a group row has
            // no single source row to read them from.
            IReadOnlyList<string> exportFields = vm.UseGroupBy
                ? Array.Empty<string>()
                : vm.GetSelectedExportFieldNames();

            foreach (string exportField in exportFields)
            {
                // The column keeps the source column's data type, so numbers and dates stay typed
                // in Excel. If the source is missing or lacks the field, it falls back to string.
                Type columnType = sourceData?.Columns.Contains(exportField) == true
                    ? sourceData.Columns[exportField]?.DataType ?? typeof(string)
                    : typeof(string);
                table.Columns.Add(exportField, columnType);
            }

            table.Columns.Add("Összeg (Ft)", typeof(decimal));
            table.Columns.Add("Kumulált összeg (Ft)", typeof(decimal));
            table.Columns.Add("Típus", typeof(string));
            table.Columns.Add("Vizsgált összeg (Ft)", typeof(decimal));
            table.Columns.Add("Eltérés összeg (Ft)", typeof(decimal));
            table.Columns.Add("Könyvvizsgálói megjegyzés", typeof(string));

            string code = vm.CurrentSampleCode;
            foreach (MusSampleItem item in vm.SampleItems)
            {
                // Key is the sample code plus the one-based index padded to four digits; for code
                // "M1" and ItemIndex 4 this gives "M1_0005". The import rebuilds the same string
                // to find the item.
                string itemKey = $"{code}_{item.ItemIndex + 1:D4}";
                // Difference is booked minus audited, left empty until an audited amount exists;
                // booked 1000 and audited 800 give 200.
                decimal? difference = item.AuditedAmount.HasValue
                    ? item.ItemValue - item.AuditedAmount.Value
                    : null;

                List<object> values = new()
                {
                    itemKey,
                    item.ItemIndex + 1,
                    item.GroupKeyDisplay
                };

                DataRow? sourceRow = null;
                // RowIndex is used as a position in the reloaded source table; out-of-range or
                // missing indexes leave the row without a source row, so its extra fields export
                // as empty.
                if (!vm.UseGroupBy && sourceData is not null && item.RowIndex.HasValue)
                {
                    int rowIndex = item.RowIndex.Value;
                    if (rowIndex >= 0 && rowIndex < sourceData.Rows.Count)
                        sourceRow = sourceData.Rows[rowIndex];
                }

                // One value per export field is added even without a source row, with DBNull
                // filling the gap, so the column count still matches.
                foreach (string exportField in exportFields)
                {
                    object value = sourceRow != null && sourceData!.Columns.Contains(exportField)
                        ? sourceRow[exportField]
                        : DBNull.Value;

                    values.Add(value == DBNull.Value ? DBNull.Value : value);
                }

                values.Add(item.ItemValue);
                values.Add(item.CumulativeValue);
                values.Add(item.CertaintyDisplay);
                values.Add(item.AuditedAmount.HasValue
                    ? item.AuditedAmount.Value
                    : DBNull.Value);
                values.Add(difference.HasValue ? difference.Value : DBNull.Value);
                // A missing note is written as an empty string rather than DBNull.
                values.Add(item.AuditNote ?? string.Empty);

                table.Rows.Add(values.ToArray());
            }

            return table;
        }

        /// <summary>
        /// Produces one of three shapes: a single-note table when UEL has not been computed,
        /// another when it has been computed but there are no taint details, otherwise one row per
        /// taint detail.
        /// </summary>
        private static DataTable BuildUelExportDataTable(MusSamplingViewModel vm)
        {
            if (!vm.HasUelResult)
            {
                DataTable emptyUelTable = new();
                emptyUelTable.Columns.Add("Megjegyzés", typeof(string));
                emptyUelTable.Rows.Add("UEL számítás még nem áll rendelkezésre.");
                return emptyUelTable;
            }

            if (!vm.UelTaintDetails.Any())
            {
                DataTable noErrorTable = new();
                noErrorTable.Columns.Add("Megjegyzés", typeof(string));
                noErrorTable.Rows.Add("A vizsgált tételeknél nem találtak hibát.");
                return noErrorTable;
            }

            DataTable table = new();
            table.Columns.Add("Azonosító", typeof(string));
            table.Columns.Add("Típus", typeof(string));
            table.Columns.Add("Irány", typeof(string));
            // Only the amounts are decimal columns; the UEL treatment, taint, factor and
            // projected-error values arrive as display strings from MusTaintDetail.
            table.Columns.Add("UEL", typeof(string));
            table.Columns.Add("Könyvelt", typeof(decimal));
            table.Columns.Add("Vizsgált", typeof(decimal));
            table.Columns.Add("Eltérés", typeof(decimal));
            table.Columns.Add("Taint %", typeof(string));
            table.Columns.Add("Inkr. faktor", typeof(string));
            table.Columns.Add("Vetített hiba", typeof(string));

            foreach (MusTaintDetail detail in vm.UelTaintDetails)
            {
                table.Rows.Add(
                    detail.GroupKey,
                    detail.TypeDisplay,
                    detail.DirectionDisplay,
                    detail.UelTreatmentDisplay,
                    detail.ItemValue,
                    detail.AuditedAmount,
                    detail.Difference,
                    detail.TaintPctDisplay,
                    detail.IncrFactorDisplay,
                    detail.ProjectedErrorDisplay);
            }

            return table;
        }

        /// <summary>
        /// Returns a placeholder when there is no analysis. The same text feeds both the sheet's
        /// data table and its rich-text formatter, so the two stay identical.
        /// </summary>
        private static string GetAiAnalysisExportText(MusSamplingViewModel vm)
        {
            return vm.HasAiAnalysis
                ? vm.AiAnalysisText
                : "Még nem készült AI elemzés.";
        }

        private static DataTable BuildAiAnalysisExportDataTable(string aiText)
        {
            DataTable table = new();
            table.Columns.Add("AI elemzés", typeof(string));
            table.Rows.Add(aiText);
            return table;
        }

        /// <summary>
        /// Rewrites the single data cell as formatted rich text. A reverse row range, meaning no
        /// data rows, leaves the sheet untouched.
        /// </summary>
        private static void FormatAiAnalysisWorksheet(IXLWorksheet worksheet, int headerRow, int firstDataRow, int lastDataRow, string markdownText)
        {
            if (lastDataRow < firstDataRow)
                return;

            IXLCell textCell = worksheet.Cell(firstDataRow, 1);
            textCell.Style.Alignment.WrapText = true;
            textCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            textCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            textCell.Style.Font.FontSize = 11;

            ApplyMarkdownRichText(textCell, markdownText);

            worksheet.Column(1).Width = 100;
            // Row height grows with line count at 18 points per newline plus 40, never below 120.
            // Five newlines give 130; two give 76, raised to 120.
            worksheet.Row(firstDataRow).Height = Math.Max(120, markdownText.Count(c => c == '\n') * 18 + 40);

            // The data table has one row, so normally nothing is deleted; any extra rows are
            // removed so only the formatted cell remains.
            if (lastDataRow > firstDataRow)
                worksheet.Rows(firstDataRow + 1, lastDataRow).Delete();

            worksheet.SheetView.FreezeRows(headerRow);
        }

        /// <summary>
        /// Inserts the metadata block above the exporter's header. There is one row per metadata
        /// entry plus two blank spacer rows, and the frozen pane is moved to the shifted header.
        /// </summary>
        private static void FormatUelWorksheet(IXLWorksheet worksheet, int headerRow, int firstDataRow, int lastDataRow, MusSamplingViewModel vm)
        {
            List<(string Key, string Value)> metadataRows = BuildUelMetadataRows(vm);
            int spacerRows = 2;
            int insertRows = metadataRows.Count + spacerRows;

            // Inserting above the header pushes the header and all data down by insertRows. With 8
            // metadata rows, for example, 10 rows are inserted and a header on row 1 moves to row
            // 11.
            worksheet.Row(headerRow).InsertRowsAbove(insertRows);

            for (int i = 0; i < metadataRows.Count; i++)
            {
                // Metadata is written from row 1 downward, into the freshly inserted rows above
                // the shifted header.
                int row = i + 1;
                worksheet.Cell(row, 1).Value = metadataRows[i].Key;
                worksheet.Cell(row, 2).Value = metadataRows[i].Value;
                worksheet.Cell(row, 1).Style.Font.Bold = true;
                worksheet.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#374151");
                worksheet.Cell(row, 2).Style.Font.FontColor = XLColor.FromHtml("#111827");
            }

            int actualHeaderRow = headerRow + insertRows;
            worksheet.Column(1).Width = 34;
            worksheet.Column(2).Width = 70;
            worksheet.SheetView.FreezeRows(actualHeaderRow);
        }

        /// <summary>
        /// Lists label/value pairs for the UEL sheet. Company rows are added only when company info
        /// is open, and the seven result rows only when a UEL result exists, so the list holds
        /// between 8 and 17 entries.
        /// </summary>
        private static List<(string Key, string Value)> BuildUelMetadataRows(MusSamplingViewModel vm)
        {
            List<(string Key, string Value)> rows = new();

            if (AppSettings.Instance.OpenCompanyInfo is not null)
            {
                rows.Add(("Cég:", AppSettings.Instance.OpenCompanyInfo.Cegnev));
                rows.Add(("Adószám:", AppSettings.Instance.OpenCompanyInfo.Adoszam));
            }

            rows.Add(("Minta azonosító:", vm.CurrentSampleCode));
            rows.Add(("Minta neve:", vm.SampleName));
            rows.Add(("Forrás lekérdezés:", vm.SelectedSavedQueryResult?.Name ?? "–"));
            rows.Add(("AI meta:", string.IsNullOrWhiteSpace(vm.AiAnalysisMetaText) ? "–" : vm.AiAnalysisMetaText));
            rows.Add(("Megbízhatósági szint:", vm.SelectedConfidenceLevel?.DisplayName ?? "–"));
            // N0 formats with group separators and no decimals using the current culture.
            rows.Add(("Tűréshatár:", $"{vm.TolerableMisstatement:N0} Ft"));
            rows.Add(("UEL:", vm.UelText));

            if (vm.HasUelResult)
            {
                rows.Add(("Alap pontosság:", vm.BasicPrecisionText));
                rows.Add(("Legvalószínűbb hiba (MLE):", vm.MostLikelyErrorText));
                rows.Add(("Mintavételi kockázat (ASR):", vm.AllowanceForSamplingRiskText));
                rows.Add(("Vetített hiba:", vm.ProjectedErrorText));
                rows.Add(("Döntés:", vm.UelDecisionText));
                rows.Add(("Vizsgált tételek:", vm.UelCompletionText));
                rows.Add(("Konfidencia intervallum:", vm.ConfidenceIntervalText));
            }

            // The export time is taken when the rows are built, in local time.
            rows.Add(("Exportálva:", DateTime.Now.ToString("yyyy. MM. dd. HH:mm")));
            return rows;
        }

        /// <summary>
        /// Replaces the cell's text with rich text converted line by line from a small markdown
        /// subset. CRLF is normalised first so splitting on LF leaves no stray carriage returns.
        /// </summary>
        private static void ApplyMarkdownRichText(IXLCell cell, string markdownText)
        {
            IXLRichText rich = cell.GetRichText();
            rich.ClearText();

            string text = markdownText.Replace("\r\n", "\n");
            string[] lines = text.Split('\n');

            for (int i = 0; i < lines.Length; i++)
            {
                AppendMarkdownLine(rich, lines[i]);

                // A newline goes between lines but not after the last one. Empty lines add no
                // text, yet still get their newline, so blank lines survive.
                if (i < lines.Length - 1)
                    rich.AddText(Environment.NewLine);
            }
        }

        /// <summary>
        /// Handles one line: "# ", "## " and "### " prefixes become bold headings at 14, 13 and 12
        /// points. Heading text is added as-is, so inline markers inside a heading stay literal.
        /// Other lines go through inline parsing.
        /// </summary>
        private static void AppendMarkdownLine(IXLRichText richText, string line)
        {
            if (string.IsNullOrEmpty(line))
                return;

            int headingLevel = 0;
            string content = line;

            if (line.StartsWith("### "))
            {
                headingLevel = 3;
                content = line[4..];
            }
            else if (line.StartsWith("## "))
            {
                headingLevel = 2;
                content = line[3..];
            }
            else if (line.StartsWith("# "))
            {
                headingLevel = 1;
                content = line[2..];
            }

            if (headingLevel > 0)
            {
                IXLRichString headingRun = richText.AddText(content);
                headingRun.SetBold();
                headingRun.SetFontSize(headingLevel switch
                {
                    1 => 14,
                    2 => 13,
                    _ => 12
                });
                return;
            }

            AppendInlineMarkdown(richText, content);
        }

        /// <summary>
        /// Walks the text, emitting plain runs between markers and one styled run per matched
        /// marker pair. It resumes after the closing marker. Markers do not nest; the enclosed text
        /// is added as one run.
        /// </summary>
        private static void AppendInlineMarkdown(IXLRichText richText, string text)
        {
            int index = 0;

            while (index < text.Length)
            {
                (int markerIndex, string marker) = FindNextMarker(text, index);
                if (markerIndex < 0)
                {
                    richText.AddText(text[index..]);
                    break;
                }

                // Any plain text before the marker is emitted unstyled first.
                if (markerIndex > index)
                    richText.AddText(text[index..markerIndex]);

                int contentStart = markerIndex + marker.Length;
                int contentEnd = text.IndexOf(marker, contentStart, StringComparison.Ordinal);
                // With no closing marker, the rest of the line from the opening marker onward is
                // emitted verbatim, and parsing stops.
                if (contentEnd < 0)
                {
                    richText.AddText(text[markerIndex..]);
                    break;
                }

                // The span between markers becomes one run. For "a **b** c" the runs are "a ",
                // bold "b" and " c"; for "x_y_z", "y" comes out italic.
                string value = text.Substring(contentStart, contentEnd - contentStart);
                IXLRichString run = richText.AddText(value);

                switch (marker)
                {
                    case "**":
                    case "__":
                        run.SetBold();
                        break;
                    case "*":
                    case "_":
                        run.SetItalic();
                        break;
                    case "`":
                        run.SetFontName("Consolas");
                        run.SetFontSize(10);
                        break;
                }

                // Skips past the closing marker so the next search starts after it.
                index = contentEnd + marker.Length;
            }
        }

        /// <summary>
        /// Finds the earliest marker at or after start. On a tie, the first one in the array wins
        /// because only a strictly smaller index replaces it, so "**" beats "*" and "__" beats "_"
        /// at the same position. Returns -1 with an empty marker when none occur.
        /// </summary>
        private static (int Index, string Marker) FindNextMarker(string text, int start)
        {
            string[] markers = { "**", "__", "*", "_", "`" };
            int bestIndex = -1;
            string bestMarker = string.Empty;

            foreach (string marker in markers)
            {
                int idx = text.IndexOf(marker, start, StringComparison.Ordinal);
                if (idx >= 0 && (bestIndex < 0 || idx < bestIndex))
                {
                    bestIndex = idx;
                    bestMarker = marker;
                }
            }

            return (bestIndex, bestMarker);
        }

        /// <summary>
        /// Exports the reporting-group checklist, and only after a sampling run has produced a
        /// reporting-group result; otherwise it explains which setting to enable.
        /// </summary>
        private void BtnExportChecklist_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MusSamplingViewModel vm || !vm.HasReportingGroupResult)
            {
                MessageBox.Show(
                    "Ellenőrzési lista exporthoz aktiválja az \"Ellenőrzési lista csoportosítása\" beállítást és futtassa a mintavételezést.",
                    "Figyelmeztetés",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string sampleCode = vm.CurrentSampleCode;
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
            string colName = vm.ReportingGroupColumnName;
            SaveFileDialog saveDialog = new()
            {
                Title = "Ellenőrzési lista exportálása Excel-be",
                Filter = "Excel fájl (*.xlsx)|*.xlsx",
                FileName = $"MUS_{sampleCode}_Ellenorzesi_lista_{timestamp}.xlsx"
            };

            if (saveDialog.ShowDialog() != true)
                return;

            // The checklist has one row per distinct reporting key, built from the current sample
            // items.
            DataTable dataTable = BuildChecklistDataTable(vm);

            List<string> metadata = new()
            {
                "Minta azonosító: " + vm.CurrentSampleCode,
                "Forrás lekérdezés: " + (vm.SelectedSavedQueryResult?.Name ?? "–"),
                "Riportálási csoport oszlopa: " + colName,
                "Mintaelemek száma összesen: " + vm.SampleSizeText,
                "Egyedi " + colName + ": " + vm.UniqueReportingGroupCountText,
                $"Tűréshatár: {vm.TolerableMisstatement:N0} Ft"
            };

            ExcelExportService.ExportDataTable(
                Window.GetWindow(this),
                dataTable,
                saveDialog.FileName,
                title: "MUS Ellenőrzési lista – " + colName,
                subtitle: "Minta neve: " + vm.SampleName + "  |  Azonosító: " + vm.CurrentSampleCode,
                extraInfoLines: metadata,
                sheetName: "Ellenőrzési lista",
                unlockedColumns: Array.Empty<string>()
            );
        }

        /// <summary>
        /// Groups sample items by reporting key, ignoring case, and skips items without a key. Each
        /// row holds the group's count and summed booked value; the groups are ordered by key.
        /// </summary>
        private static DataTable BuildChecklistDataTable(MusSamplingViewModel vm)
        {
            DataTable table = new();
            table.Columns.Add("#", typeof(int));
            table.Columns.Add(vm.ReportingGroupColumnName, typeof(string));
            table.Columns.Add("Érintett tételek száma", typeof(int));
            table.Columns.Add("Érintett összeg (Ft)", typeof(decimal));

            // The displayed key is that of the group's first item, so "Abc" and "ABC" form a
            // single row shown with whichever casing came first.
            List<IGrouping<string, MusSampleItem>> grouped = vm.SampleItems
                .Where(i => i.ReportingKey != null)
                .GroupBy(i => i.ReportingKey!, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key)
                .ToList();

            int sorszam = 1;
            foreach (IGrouping<string, MusSampleItem> g in grouped)
            {
                table.Rows.Add(sorszam++, g.Key, g.Count(), g.Sum(i => i.ItemValue));
            }

            return table;
        }

        /// <summary>
        /// Each export-field handler updates the view model and reopens the dropdown, so several
        /// fields can be toggled without reopening it by hand.
        /// </summary>
        private void ExportFieldCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MusSamplingViewModel vm)
                return;

            vm.UpdateSelectedExportFieldsText();
            exportFieldsComboBox.IsDropDownOpen = true;
        }

        private void BtnSelectAllExportFields_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MusSamplingViewModel vm)
                return;

            vm.SelectAllExportFields();
            exportFieldsComboBox.IsDropDownOpen = true;
        }

        private void BtnDeselectAllExportFields_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MusSamplingViewModel vm)
                return;

            vm.ClearExportFields();
            exportFieldsComboBox.IsDropDownOpen = true;
        }

        /// <summary>
        /// Writes the Word working paper through MusWordExportService after the same empty-sample
        /// check as the Excel export, with a wait cursor during generation.
        /// </summary>
        private void BtnExportWord_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MusSamplingViewModel vm || !vm.SampleItems.Any())
            {
                MessageBox.Show("Nincs exportálható adat.", "Figyelmeztetés",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string sampleCode = vm.CurrentSampleCode;
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
            SaveFileDialog saveDialog = new()
            {
                Title = "MUS munkadokumentum exportálása Word-be",
                Filter = "Word dokumentum (*.docx)|*.docx",
                FileName = $"MUS_{sampleCode}_{timestamp}.docx"
            };

            if (saveDialog.ShowDialog() != true)
                return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                MusWordExportService.Export(saveDialog.FileName, vm);
                // The cursor override is cleared on success before the prompt and again in the
                // catch, so a failure never leaves the wait cursor stuck.
                Mouse.OverrideCursor = null;

                if (MessageBox.Show(
                    $"Word dokumentum sikeresen létrehozva!\n\nFájl: {saveDialog.FileName}\n\nSzeretné megnyitni?",
                    "Export kész",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    // UseShellExecute hands the file to the shell, which opens it with the
                    // application associated with .docx.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = saveDialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show("Hiba a Word export során:\n\n" + ex.Message, "Hiba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads audited amounts and notes back from an exported workbook into the current sample
        /// items, matching rows by SampleKey, and reports updated and unmatched counts.
        /// </summary>
        private void BtnImportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MusSamplingViewModel vm || !vm.SampleItems.Any())
            {
                MessageBox.Show("Nincs betöltött minta az importáláshoz.", "Figyelmeztetés",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            OpenFileDialog openDialog = new()
            {
                Title = "Vizsgált összegek importálása Excel-ből",
                Filter = "Excel fájl (*.xlsx)|*.xlsx"
            };

            if (openDialog.ShowDialog() != true)
                return;

            try
            {
                using XLWorkbook wb = new(openDialog.FileName);
                // Only the first worksheet is read, which in the three-sheet export is the sample
                // sheet.
                IXLWorksheet ws = wb.Worksheets.First();

                int headerRow = -1;
                int colAudited = -1;
                int colNote = -1;

                // The header row is searched within the first 40 rows of column A for the exact
                // text SampleKey, then the two editable columns are located by their exact header
                // text in that row.
                for (int row = 1; row <= 40; row++)
                {
                    if (ws.Cell(row, 1).GetString() == "SampleKey")
                    {
                        headerRow = row;
                        // If the row has no used cell, up to 20 columns are checked.
                        int lastCol = ws.Row(row).LastCellUsed()?.Address.ColumnNumber ?? 20;
                        for (int col = 1; col <= lastCol; col++)
                        {
                            string header = ws.Cell(row, col).GetString();
                            if (header == "Vizsgált összeg (Ft)") colAudited = col;
                            if (header == "Könyvvizsgálói megjegyzés") colNote = col;
                        }
                        break;
                    }
                }

                if (headerRow == -1)
                {
                    MessageBox.Show(
                        "Nem találtam 'SampleKey' fejlécet az A oszlopban.\n" +
                        "Ellenőrizze, hogy MUS exportból származó fájlt tölt be.",
                        "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (colAudited == -1 && colNote == -1)
                {
                    MessageBox.Show(
                        "Nem találtam 'Vizsgált összeg (Ft)' vagy 'Könyvvizsgálói megjegyzés' oszlopot.\n" +
                        "Ellenőrizze a fájl formátumát.",
                        "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string shortCode = vm.CurrentSampleCode;
                // Keys are rebuilt with the same format as the export. Rows exported under another
                // sample code therefore fail to match and count as skipped. Duplicate item indexes
                // would make ToDictionary throw, which the catch reports.
                Dictionary<string, MusSampleItem> mappaTételek = vm.SampleItems.ToDictionary(
                    item => $"{shortCode}_{item.ItemIndex + 1:D4}",
                    item => item);

                int updated = 0;
                int skipped = 0;
                // With no used rows the last row falls back to the header row, so the loop below
                // does not run.
                int lastRow = ws.LastRowUsed()?.RowNumber() ?? headerRow;

                for (int row = headerRow + 1; row <= lastRow; row++)
                {
                    string key = ws.Cell(row, 1).GetString().Trim();
                    // Rows with a blank key are ignored and counted neither as updated nor as
                    // skipped.
                    if (string.IsNullOrEmpty(key))
                        continue;

                    if (!mappaTételek.TryGetValue(key, out MusSampleItem? item))
                    {
                        skipped++;
                        continue;
                    }

                    if (colAudited > 0)
                    {
                        IXLCell cell = ws.Cell(row, colAudited);
                        // An empty audited cell leaves any existing audited amount unchanged, and
                        // an unparsable one is ignored. Only successful parses count toward
                        // updated.
                        if (!cell.IsEmpty())
                        {
                            decimal? parsed = TryParseDecimal(cell);
                            if (parsed.HasValue)
                            {
                                item.AuditedAmount = parsed.Value;
                                updated++;
                            }
                        }
                    }

                    if (colNote > 0)
                    {
                        // When the note column exists, a blank note clears the item's existing
                        // note, while a non-blank one is trimmed.
                        string note = ws.Cell(row, colNote).GetString();
                        item.AuditNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
                    }

                }

                vm.StatusText = $"Excel import kész: {updated} tétel frissítve"
                              + (skipped > 0 ? $", {skipped} sor nem azonosítható" : "")
                              + ".";

                string summary =
                    $"Import sikeresen befejeződött!\n\n" +
                    $"Frissített tételek: {updated}";
                if (skipped > 0)
                    summary += $"\nNem azonosítható sorok: {skipped}";

                MessageBox.Show(summary, "Import kész", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hiba az Excel importálása során:\n\n" + ex.Message, "Hiba",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Numeric cells are converted from their double value. Text has ordinary and no-break
        /// spaces removed, and a lone comma is taken as the decimal separator. "1 234,5" becomes
        /// "1234.5" and parses to 1234.5, and "1,234.5" keeps its comma as a thousands separator
        /// under the invariant culture. Empty or unparsable text returns null.
        /// </summary>
        private static decimal? TryParseDecimal(IXLCell cell)
        {
            if (cell.DataType == XLDataType.Number)
                return (decimal)cell.GetValue<double>();

            string raw = cell.GetString().Replace("\u00A0", "").Replace(" ", "").Trim();
            if (string.IsNullOrEmpty(raw))
                return null;

            if (raw.Contains(',') && !raw.Contains('.'))
                raw = raw.Replace(",", ".");

            return decimal.TryParse(
                raw,
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal result)
                ? result
                : null;
        }
    }
}
