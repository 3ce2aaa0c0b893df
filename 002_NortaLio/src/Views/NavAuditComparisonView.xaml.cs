/*
 * Hosts the WPF control that compares NAV invoice data with bookkeeping records. It resolves its
 * view model from the application's service container and loads the journal list once the control
 * is loaded. It passes the direction, match key and journal choices to that view model. Both
 * export handlers call BuildExportTables, which reads the view model's SelectedTabIndex. Tabs 2 to
 * 6 give one table each, built from that tab's display rows. Any other index gives one table for
 * every result collection that has rows. The Excel export writes only the first of those tables,
 * while the CSV export writes all of them into one file.
 */
using Microsoft.Win32;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NortaLio.Views;

public partial class NavAuditComparisonView : UserControl, IContextHelpProvider
{
    /// <summary>
    /// Tab index of the invoice-serial view. BuildExportTables uses it to choose the series table,
    /// and the CSV writer uses it to decide on date formatting. Both gap tables share the same
    /// table name, so only this index can tell them apart.
    /// </summary>
    private const int InvoiceGapTabIndex = 6;

    /// <summary>
    /// Relative help path that BtnHelp_Click passes to DocumentationHelper.Open; the control
    /// exposes it through IContextHelpProvider.
    /// </summary>
    public string DocumentationPath => "elemzesek/nav_audit_comparison/";

    /// <summary>
    /// GetRequiredService throws when the view model is not registered, so construction fails
    /// before any handler can run.
    /// </summary>
    public NavAuditComparisonView()
    {
        InitializeComponent();
        DataContext = App.Current.Services.GetRequiredService<NavAuditComparisonViewModel>();

        // WPF raises Loaded again each time the control re-enters the visual tree, so the journal
        // list is reloaded every time this happens.
        Loaded += async (_, _) =>
        {
            // The pattern test skips the load when DataContext has been replaced by something
            // other than this view model.
            if (DataContext is NavAuditComparisonViewModel vm)
            {
                await vm.LoadNaplokCommand.ExecuteAsync(null);
            }
        };
    }

    #region Event Handlers

    /// <summary>
    /// Maps the chosen item's Tag to a direction. Only the exact text "OUTBOUND" gives OUTBOUND, so
    /// any other tag, and also a missing tag (null), gives INBOUND.
    /// </summary>
    private void DirectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is NavAuditComparisonViewModel vm && sender is ComboBox cb)
        {
            if (cb.SelectedItem is ComboBoxItem item)
            {
                var tag = item.Tag?.ToString();
                vm.SelectedDirection = tag == "OUTBOUND"
                    ? ComparisonDirection.OUTBOUND
                    : ComparisonDirection.INBOUND;
            }
        }
    }

    /// <summary>
    /// Only the exact Tag "Bizszam" gives MatchKeyMode.Bizszam; any other or null tag falls back to
    /// PuazoToKey.
    /// </summary>
    private void MatchKeyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is NavAuditComparisonViewModel vm && sender is ComboBox cb)
        {
            if (cb.SelectedItem is ComboBoxItem item)
            {
                var tag = item.Tag?.ToString();
                vm.SelectedMatchKey = tag == "Bizszam"
                    ? MatchKeyMode.Bizszam
                    : MatchKeyMode.PuazoToKey;
            }
        }
    }

    /// <summary>
    /// Refreshes the summary text after a journal checkbox changes. It then sets IsDropDownOpen to
    /// true so the list shows as open after each click, letting several entries be toggled in a
    /// row.
    /// </summary>
    private void NaploCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is NavAuditComparisonViewModel vm)
        {
            vm.UpdateSelectedNaplokText();
            naplokComboBox.IsDropDownOpen = true;
        }
    }

    /// <summary>
    /// Selection flags are set directly here rather than through the checkboxes. The summary text
    /// is refreshed once after the loop, not once per entry.
    /// </summary>
    private void BtnSelectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not NavAuditComparisonViewModel vm)
            return;
        foreach (var naplo in vm.Naplok)
        {
            naplo.IsSelected = true;
        }
        vm.UpdateSelectedNaplokText();
    }

    /// <summary>
    /// Mirror of the select-all handler: it clears every flag, then refreshes the summary once.
    /// </summary>
    private void BtnDeselectAllNaplok_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not NavAuditComparisonViewModel vm)
            return;
        foreach (var naplo in vm.Naplok)
        {
            naplo.IsSelected = false;
        }
        vm.UpdateSelectedNaplokText();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // GetWindow returns null when the control is not hosted in a window; the null-conditional
        // call then does nothing.
        Window.GetWindow(this)?.Close();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
    {
        DocumentationHelper.Open(DocumentationPath);
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's own context menu on a normal click, anchored directly below the
        // button. PlacementTarget is set so the menu is positioned relative to this button.
        if (sender is Button button && button.ContextMenu != null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        // Order of steps: the save dialog comes first, then the tables are built. When there is
        // nothing to export, the warning therefore appears only after a file name has been chosen.
        // OverwritePrompt is off, so an existing file of that name gets no confirmation prompt
        // here.
        if (DataContext is not NavAuditComparisonViewModel vm)
            return;

        var dlg = new SaveFileDialog
        {
            Filter = "Excel fájl (*.xlsx)|*.xlsx",
            FileName = $"NAV_Könyvelés_összehasonlítás_{DateTime.Now:yyyy-MM-dd_HHmmss}.xlsx",
            Title = "Excel export mentése",
            OverwritePrompt = false
        };

        // ShowDialog returns a nullable bool; both Cancel (false) and a closed dialog count as no
        // choice.
        if (dlg.ShowDialog() != true)
            return;

        // Build list of (sheetName, DataTable) pairs – 1 tab per active analysis
        var exportTables = BuildExportTables(vm);
        if (exportTables.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat. Futtassa le előbb az elemzést!",
                "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The null-forgiving operator assumes the control sits inside a window when the button is
        // clicked.
        var window = Window.GetWindow(this)!;

        // First sheet with title header and analysis parameters
        var firstTable    = exportTables[0].Table;
        // Only exportTables[0] is written. In the multi-table case that is the first non-empty
        // collection in BuildExportTables' fixed order.
        var savedPath     = dlg.FileName;
        var headerTitle   = "NAV ↔ Könyvelés összehasonlítás";
        // Interpolating the two enums writes their member names, such as OUTBOUND or PuazoToKey,
        // into the analysis line.
        var headerAnalysis = $"Irány: {vm.SelectedDirection} • Kulcs: {vm.SelectedMatchKey}";
        // The tolerance values are copied as they appear in the input fields, without parsing,
        // next to their unit labels.
        var headerParams  = new List<string>
        {
            "Összeg tolerancia: " + vm.ToleranceAbsInput + " Ft",
            "Nap tolerancia: "   + vm.DaysToleranceInput
        };

        ExcelExportService.ExportDataTable(
            window,
            firstTable,
            savedPath,
            headerTitle,
            headerAnalysis,
            headerParams,
            null,
            "Adatok",
            null,
            null,
            null,
            true);

        // Only the first table goes to Excel; the others can be exported as CSV
        if (exportTables.Count > 1)
        {
            // Shown only when several tables were built, which happens only in BuildExportTables'
            // fallback branch. It names the sheet that was exported and points to the CSV export
            // for the rest.
            MessageBox.Show(
                "Az első elemzési fül (" + exportTables[0].SheetName + ") exportálásra került.\n\n" +
                "Tipp: Az egyéb fülek adatait is exportálhatja a CSV exporttal.",
                "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        // The CSV export follows the same order as the Excel one: dialog, then table building,
        // then the empty-data warning.
        if (DataContext is not NavAuditComparisonViewModel vm) return;

        var dlg = new SaveFileDialog
        {
            Filter = "CSV fájl (*.csv)|*.csv",
            FileName = $"NAV_Könyvelés_összehasonlítás_{DateTime.Now:yyyy-MM-dd_HHmmss}.csv",
            Title = "CSV export mentése"
        };

        if (dlg.ShowDialog() != true) return;

        var exportTables = BuildExportTables(vm);
        if (exportTables.Count == 0)
        {
            MessageBox.Show("Nincs exportálható adat. Futtassa le előbb az elemzést!",
                "Figyelmeztetés", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // All tables go into one file, each under its own heading line.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Encoding.UTF8 makes StreamWriter write a byte-order mark, and the false argument
            // replaces any existing file rather than appending to it. Any I/O or conversion
            // exception in the block is caught below and shown as an error message.
            using var sw = new StreamWriter(dlg.FileName, false, Encoding.UTF8);
            
            foreach (var (sheetName, table) in exportTables)
            {
                // Each table opens with a heading line that carries its sheet name between ###
                // markers, so several tables can share one file.
                sw.WriteLine($"### {sheetName} ###");

                // Date cells are written as yyyy-MM-dd (invariant culture) only for the timing,
                // partner, currency and invoice-serial tables. The serial table is chosen by tab
                // index because both gap tables share one name. DateTime values in any other table
                // fall through to ToString().
                bool needsDateFormat = table.TableName == "Időbeli eltérés" || table.TableName == "Partner eltérés" || table.TableName == "Deviza árfolyam" || vm.SelectedTabIndex == InvoiceGapTabIndex;
                var header = new List<string>();
                // Column names are wrapped in quotes but not escaped, and the fields are separated
                // by semicolons.
                foreach (DataColumn c in table.Columns) header.Add($"\"{c.ColumnName}\"");
                sw.WriteLine(string.Join(";", header));

                foreach (DataRow r in table.Rows)
                {
                    var rowStrings = new List<string>();
                    // ItemArray lists the cells in column order, which keeps each value under its
                    // header.
                    foreach (var item in r.ItemArray)
                    {
                        string val;
                        // DBNull.Value.ToString() returns an empty string, and null falls back to
                        // string.Empty, so missing cells come out as two quote marks with nothing
                        // between them.
                        if (needsDateFormat && item is DateTime dt)
                            val = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        else
                            val = item?.ToString() ?? string.Empty;
                            
                        // Embedded quotes in values are doubled in every table.
                        val = val.Replace("\"", "\"\"");
                            
                        // For example, the value He said "hi" becomes "He said ""hi""". Quoting
                        // every cell keeps semicolons and line breaks inside a value within one
                        // field.
                        rowStrings.Add("\"" + val + "\"");
                    }
                    sw.WriteLine(string.Join(";", rowStrings));
                }
                // A blank line separates one table's section from the next.
                sw.WriteLine();
            }
                
            MessageBox.Show($"CSV export sikeresen mentve:\n{dlg.FileName}",
                "Export kész", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Hiba az export során:\n{ex.Message}",
                "Hiba", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Resetting in finally clears the wait cursor after success and after a caught failure
            // alike.
            Mouse.OverrideCursor = null;
        }
    }

    // ─── Build export table based on SelectedTabIndex ──────────────────────

    private static List<(string SheetName, DataTable Table)> BuildExportTables(NavAuditComparisonViewModel vm)
    {
        // Tabs 2 to 6 export only the rows shown on that tab. An empty collection gives an empty
        // list, which makes both callers show the no-data warning. Any other index, for example 0,
        // 1 or 7, drops to the fallback at the end.
        if (vm.SelectedTabIndex == 2)
        {
            if (vm.AmountDisplayRows.Count == 0) return new List<(string, DataTable)>();
            return new List<(string, DataTable)>
            {
                ("Összeg eltérés", BuildAmountDiffTable(vm.AmountDisplayRows))
            };
        }
        if (vm.SelectedTabIndex == 3)
        {
            var rows = vm.TimingDisplayRows;
            if (rows.Count == 0) return new List<(string, DataTable)>();
            return new List<(string, DataTable)>
            {
                ("Időbeli eltérés", BuildTimingDiffTable(rows))
            };
        }

        if (vm.SelectedTabIndex == 4)
        {
            var rows = vm.PartnerDisplayRows;
            if (rows.Count == 0) return new List<(string, DataTable)>();
            return new List<(string, DataTable)>
            {
                ("Partner eltérés", BuildPartnerDiffTable(rows))
            };
        }

        if (vm.SelectedTabIndex == 5)
        {
            var rows = vm.CurrencyDisplayRows;
            if (rows.Count == 0) return new List<(string, DataTable)>();
            return new List<(string, DataTable)>
            {
                ("Deviza árfolyam", BuildCurrencyDiffTable(rows))
            };
        }

        if (vm.SelectedTabIndex == InvoiceGapTabIndex)
        {
            var rows = vm.InvoiceGapDisplayRows;
            if (rows.Count == 0) return new List<(string, DataTable)>();
            return new List<(string, DataTable)>
            {
                (
                    "Sorszám lyukak",
                    BuildInvoiceSeriesTable(rows))
            };
        }

        // Fallback: one entry per non-empty result collection, in a fixed order. If Completeness
        // is empty but Existence has rows, for example, Existence comes first and is the table the
        // Excel export writes.
        var list = new List<(string, DataTable)>();
        if (vm.CompletenessRows.Count > 0) list.Add(("Teljesség", BuildCompletenessTable(vm)));
        if (vm.ExistenceRows.Count > 0) list.Add(("Létezés", BuildExistenceTable(vm)));
        if (vm.AmountDiffRows.Count > 0) list.Add(("Összeg eltérés", BuildAmountDiffTable(vm.AmountDiffRows)));
        if (vm.TimingDiffRows.Count > 0) list.Add(("Időbeli eltérés", BuildTimingDiffTable(vm.TimingDiffRows)));
        if (vm.PartnerDiffRows.Count > 0) list.Add(("Partner eltérés", BuildPartnerDiffTable(vm.PartnerDiffRows)));
        if (vm.CurrencyDiffRows.Count > 0) list.Add(("Deviza árfolyam", BuildCurrencyDiffTable(vm.CurrencyDiffRows)));
        // This branch builds the short four-column gap table from InvoiceGapRows. Tab 6 instead
        // builds the detailed series table from InvoiceGapDisplayRows.
        if (vm.InvoiceGapRows.Count > 0) list.Add(
            ("Sorszám lyukak", BuildInvoiceGapTable(vm)));
        return list;
    }

    // ─── Table builders per tab ────────────────────────────────────────────

    private static DataTable BuildCompletenessTable(NavAuditComparisonViewModel vm)
    {
        // Columns added without a type are string columns. The amounts come from the row's
        // preformatted properties, so this table holds text rather than numbers.
        var dt = new DataTable("Teljesség");
        dt.Columns.Add("Számlaszám");
        dt.Columns.Add("Partner");
        dt.Columns.Add("Adószám");
        dt.Columns.Add("Dátum");
        dt.Columns.Add("Nettó HUF");
        dt.Columns.Add("ÁFA HUF");
        dt.Columns.Add("Bruttó HUF");

        // DataRowCollection.Add fills columns by position, so the argument order must follow the
        // column order above. Adding more values than there are columns throws ArgumentException.
        foreach (var r in vm.CompletenessRows)
            dt.Rows.Add(r.InvoiceNumber, r.SupplierOrCustomerName, r.TaxNumber, r.InvoiceDate,
                r.NetAmountHufFormatted, r.VatAmountHufFormatted, r.GrossAmountHufFormatted);

        return dt;
    }

    private static DataTable BuildExistenceTable(NavAuditComparisonViewModel vm)
    {
        // All ten columns are text, including both dates and the two preformatted amounts, so the
        // CSV date rule never applies to this table.
        var dt = new DataTable("Létezés");
        dt.Columns.Add("Bizonylatszám");
        dt.Columns.Add("Puazo");
        dt.Columns.Add("Partner");
        dt.Columns.Add("Adószám");
        dt.Columns.Add("Biz. dátum");
        dt.Columns.Add("Telj. dátum");
        dt.Columns.Add("Összeg");
        dt.Columns.Add("ÁFA alap");
        dt.Columns.Add("Deviza");
        dt.Columns.Add("Napló");

        // Positional again: the ten values map one-to-one onto the ten columns declared above.
        foreach (var r in vm.ExistenceRows)
            dt.Rows.Add(r.Bizszam, r.Puazo, r.PartnerNev, r.PartnerAdoszam,
                r.Datum, r.TeljDatum, r.OsszegFormatted, r.AfaAlapFormatted, r.Devnem, r.NaploNev);

        return dt;
    }

    private static DataTable BuildAmountDiffTable(IReadOnlyList<AmountDifferenceRow> rows)
    {
        // Six text columns come first, followed by twelve decimal columns and one bool column,
        // nineteen in all. The nineteen values below must keep this order.
        var dt = new DataTable("Összeg eltérés");
        dt.Columns.Add("Számlaszám");
        dt.Columns.Add("Partner");
        dt.Columns.Add("Partner adószáma");
        dt.Columns.Add("Állapot");
        dt.Columns.Add("NAV-bizonylatok");
        dt.Columns.Add("Könyvelési bizonylatok");
        // Numeric columns so Excel right-aligns them and treats them as numbers
        dt.Columns.Add("NAV bruttó (Ft)",        typeof(decimal));
        dt.Columns.Add("Könyvelési bruttó (Ft)", typeof(decimal));
        dt.Columns.Add("Bruttó eltérés (Ft)",    typeof(decimal));
        dt.Columns.Add("NAV nettó (Ft)",         typeof(decimal));
        dt.Columns.Add("Könyvelési nettó (Ft)",  typeof(decimal));
        dt.Columns.Add("Nettó eltérés (Ft)",     typeof(decimal));
        dt.Columns.Add("Sztornó NAV pozitív bruttó (Ft)", typeof(decimal));
        dt.Columns.Add("Sztornó könyvelési pozitív bruttó (Ft)", typeof(decimal));
        dt.Columns.Add("Sztornó NAV negatív bruttó (Ft)", typeof(decimal));
        dt.Columns.Add("Sztornó könyvelési negatív bruttó (Ft)", typeof(decimal));
        dt.Columns.Add("Sztornó pozitív nettó eltérés (Ft)", typeof(decimal));
        dt.Columns.Add("Sztornó negatív nettó eltérés (Ft)", typeof(decimal));
        // True marks a row matched without a verified partner tax number; the bool type keeps it
        // as a true/false cell rather than text.
        dt.Columns.Add("Igazolt partneradószám nélkül párosítva", typeof(bool));

        // The amounts are passed as values, not formatted text, so the decimal columns keep them
        // numeric. A value that cannot be converted to the column type makes Rows.Add throw.
        foreach (var r in rows)
            dt.Rows.Add(r.InvoiceNumber, r.PartnerName, r.PartnerTaxNumber, r.StatusLabel,
                r.NavDocumentNumbers, r.AuditDocumentNumbers,
                r.NavGross, r.AuditGross, r.DiffGross,
                r.NavNet, r.AuditNet, r.DiffNet,
                r.NavPositiveGross, r.AuditPositiveGross,
                r.NavNegativeGross, r.AuditNegativeGross,
                r.PositiveNetDifference, r.NegativeNetDifference,
                r.PartnerNotVerified);

        return dt;
    }

    private static DataTable BuildTimingDiffTable(
        IReadOnlyList<TimingDifferenceRow> rows)
    {
        // Twenty columns; the NAV ID is long, the four dates are DateTime, the day difference is
        // int and the gross amount is decimal, and the rest are text. Its table name is one of
        // those that turn on date formatting in the CSV export.
        var dt = new DataTable("Időbeli eltérés");
        dt.Columns.Add("NAV azonosító", typeof(long));
        dt.Columns.Add("Számlaszám");
        dt.Columns.Add("Eredeti számlaszám");
        dt.Columns.Add("Bizonylat típusa");
        dt.Columns.Add("Partner");
        dt.Columns.Add("NAV partneradószám");
        dt.Columns.Add("Könyvelési partneradószám");
        dt.Columns.Add("Könyvelési bizonylatszám");
        dt.Columns.Add("Könyvelési napló");
        dt.Columns.Add("Párosítás");
        dt.Columns.Add("NAV kiállítás", typeof(DateTime));
        dt.Columns.Add("NAV teljesítés", typeof(DateTime));
        dt.Columns.Add("Könyvelt teljesítés", typeof(DateTime));
        dt.Columns.Add("Könyvelési dátum", typeof(DateTime));
        // Int column for the day difference reported by each row; this code does not compute it.
        dt.Columns.Add("Napeltérés", typeof(int));
        dt.Columns.Add("Teljesítés állapota");
        dt.Columns.Add("NAV teljesítési hónap");
        dt.Columns.Add("Könyvelt áfaidőszak");
        dt.Columns.Add("Áfaidőszak állapota");
        dt.Columns.Add("NAV bruttó (Ft)", typeof(decimal));

        // One row per timing record, with values in the column order above.
        foreach (var row in rows)
        {
            dt.Rows.Add(
                row.NavId,
                row.InvoiceNumber,
                row.OriginalInvoiceNumber,
                row.InvoiceOperationLabel,
                row.PartnerName,
                row.NavPartnerTaxNumber,
                row.AuditPartnerTaxNumber,
                row.AuditVoucherNumber,
                row.AuditJournal,
                row.PairingStatusLabel,
                row.NavIssueDate,
                row.NavDeliveryDate,
                row.AuditDeliveryDate,
                row.AuditBookingDate,
                row.DaysDifference,
                row.DeliveryStatusLabel,
                row.ReferenceVatMonth?.ToString("yyyy-MM"),
                row.AuditVatPeriod?.ToString("yyyy-MM"),
                row.VatStatusLabel,
                row.GrossAmountHuf);
        }

        return dt;
    }

    private static DataTable BuildPartnerDiffTable(
        IReadOnlyList<PartnerDifferenceRow> rows)
    {
        // Twenty-six columns; the NAV ID and three count columns are long, the four dates are
        // DateTime, the two gross amounts are decimal, and the rest are text.
        var dt = new DataTable("Partner eltérés");
        dt.Columns.Add("NAV azonosító", typeof(long));
        dt.Columns.Add("Számlaszám");
        dt.Columns.Add("Eredeti számlaszám");
        dt.Columns.Add("Bizonylat típusa");
        dt.Columns.Add("NAV partner");
        dt.Columns.Add("NAV adószám");
        dt.Columns.Add("NAV csoporttag adószáma");
        dt.Columns.Add("Könyvelési bizonylatszám");
        dt.Columns.Add("Könyvelési napló");
        dt.Columns.Add("Aktív könyvelési partnerkód");
        dt.Columns.Add("Aktív könyvelési partner");
        dt.Columns.Add("Könyvelt adószám");
        dt.Columns.Add("Könyvelt közösségi adószám");
        dt.Columns.Add("Könyvelt törzsszám");
        dt.Columns.Add("NAV kiállítás", typeof(DateTime));
        dt.Columns.Add("NAV teljesítés", typeof(DateTime));
        // Booking date is declared before delivery date here, the reverse of the timing table, and
        // the values below follow the same order.
        dt.Columns.Add("Könyvelési dátum", typeof(DateTime));
        dt.Columns.Add("Könyvelt teljesítés", typeof(DateTime));
        dt.Columns.Add("NAV bruttó (Ft)", typeof(decimal));
        dt.Columns.Add("Könyvelt bruttó (Ft)", typeof(decimal));
        dt.Columns.Add("Párosítás alapja");
        // Count and identifier list of the matched AuditXML records are separate columns: one is a
        // long, one is text.
        dt.Columns.Add("AuditXML-rekordok száma", typeof(long));
        dt.Columns.Add("AuditXML-rekordazonosítók");
        dt.Columns.Add("Aktív partnerek", typeof(long));
        dt.Columns.Add("Kioltott könyvelési sorok", typeof(long));
        dt.Columns.Add("Állapot");

        foreach (var row in rows)
        {
            // Twenty-six values in column order. If a column is inserted above, the matching value
            // must be inserted at the same position.
            dt.Rows.Add(
                row.NavId,
                row.InvoiceNumber,
                row.OriginalInvoiceNumber,
                row.InvoiceOperationLabel,
                row.NavPartnerName,
                row.NavTaxNumber,
                row.NavMemberTaxNumber,
                row.AuditVoucherNumber,
                row.AuditJournal,
                row.AuditPartnerCode,
                row.AuditPartnerName,
                row.AuditTaxNumber,
                row.AuditEuTaxNumber,
                row.AuditTaxKey,
                row.NavIssueDate,
                row.NavDeliveryDate,
                row.AuditBookingDate,
                row.AuditDeliveryDate,
                row.GrossAmountHuf,
                row.AuditGross,
                row.PairingEvidenceLabel,
                row.ImportRecordCount,
                row.ImportRecordIds,
                row.ActivePartnerCount,
                row.ReversedLineCount,
                row.PartnerStatusLabel);
        }

        return dt;
    }

    private static DataTable BuildCurrencyDiffTable(
        IReadOnlyList<CurrencyDifferenceRow> rows)
    {
        // Widest export table: text, long, DateTime, decimal and double columns. The NAV rate is
        // decimal, while the implied and rounded rates and the rate differences are double. The
        // CSV export writes its DateTime cells as yyyy-MM-dd.
        var dt = new DataTable("Deviza árfolyam");
        dt.Columns.Add("NAV azonosító", typeof(long));
        dt.Columns.Add("NAV-számlaszám");
        dt.Columns.Add("Eredeti számlaszám");
        dt.Columns.Add("Bizonylat típusa");
        dt.Columns.Add("NAV partner");
        dt.Columns.Add("Könyvelési partner");
        dt.Columns.Add("NAV partneradószám");
        dt.Columns.Add("NAV csoporttag-adószám");
        dt.Columns.Add("Könyvelési partneradószám");
        dt.Columns.Add("NAV kiállítás", typeof(DateTime));
        dt.Columns.Add("NAV teljesítés", typeof(DateTime));
        dt.Columns.Add("Könyvelési bizonylat");
        dt.Columns.Add("Külső számlaszám");
        dt.Columns.Add("Könyvelési napló");
        dt.Columns.Add("Könyvelési dátum", typeof(DateTime));
        dt.Columns.Add("Könyvelt teljesítés", typeof(DateTime));
        dt.Columns.Add("AuditXML-rekordazonosítók");
        dt.Columns.Add("AuditXML-rekordok száma", typeof(long));
        dt.Columns.Add("Beszámított sorok száma", typeof(long));
        dt.Columns.Add("Párosítás módja");
        dt.Columns.Add("NAV devizanem");
        dt.Columns.Add("Könyvelt devizanem");
        dt.Columns.Add("Könyvelt devizakódok");
        dt.Columns.Add("NAV árfolyam", typeof(decimal));
        // The double columns must receive values convertible to double; the decimal columns keep
        // amounts in currency and HUF exact.
        dt.Columns.Add("Könyvelésből számított árfolyam", typeof(double));
        dt.Columns.Add("NAV kerekített árfolyam", typeof(double));
        dt.Columns.Add("Könyvelési kerekített árfolyam", typeof(double));
        dt.Columns.Add("Nyers árfolyamkülönbözet", typeof(double));
        dt.Columns.Add("Kerekített árfolyamkülönbözet", typeof(double));
        dt.Columns.Add("NAV bruttó devizában", typeof(decimal));
        dt.Columns.Add("Könyvelt bruttó devizában", typeof(decimal));
        dt.Columns.Add("Bruttó devizaeltérés", typeof(decimal));
        dt.Columns.Add("NAV bruttó (Ft)", typeof(decimal));
        dt.Columns.Add("Könyvelt bruttó (Ft)", typeof(decimal));
        dt.Columns.Add("Bruttó HUF-eltérés (Ft)", typeof(decimal));
        // These decimal columns come straight from the row and are written unchanged, including
        // any sign.
        dt.Columns.Add("HUF-maradvány NAV-árfolyamon (Ft)", typeof(decimal));
        dt.Columns.Add("Csak HUF-ban könyvelt áfa (Ft)", typeof(decimal));
        dt.Columns.Add("Könyvelt pozitív deviza", typeof(decimal));
        dt.Columns.Add("Könyvelt negatív deviza", typeof(decimal));
        dt.Columns.Add("Könyvelt pozitív HUF (Ft)", typeof(decimal));
        dt.Columns.Add("Könyvelt negatív HUF (Ft)", typeof(decimal));
        dt.Columns.Add("Könyvelt tételárfolyam minimuma", typeof(decimal));
        dt.Columns.Add("Könyvelt tételárfolyam maximuma", typeof(decimal));
        dt.Columns.Add("Állapot");

        foreach (var row in rows)
        {
            // Values follow the column order exactly. The external invoice number column takes
            // AuditPuazo, and the control-line count takes AuditControlLines.
            dt.Rows.Add(
                row.NavId,
                row.InvoiceNumber,
                row.OriginalInvoiceNumber,
                row.InvoiceOperationLabel,
                row.NavPartnerName,
                row.AuditPartnerName,
                row.NavPartnerTax,
                row.NavMemberTax,
                row.AuditPartnerTax,
                row.NavIssueDate,
                row.NavDeliveryDate,
                row.AuditVoucherNumber,
                row.AuditPuazo,
                row.AuditJournal,
                row.AuditBookingDate,
                row.AuditDeliveryDate,
                row.AuditRecordIds,
                row.AuditRecordCount,
                row.AuditControlLines,
                row.MatchMethodLabel,
                row.NavCurrency,
                row.AuditCurrency,
                row.AuditCurrencyCodes,
                row.NavRate,
                row.AuditImpliedRate,
                row.NavRoundedRate,
                row.AuditRoundedRate,
                row.RawRateDifference,
                row.RoundedRateDifference,
                row.NavGrossNominal,
                row.AuditGrossNominal,
                row.GrossNominalDifference,
                row.NavGrossHuf,
                row.AuditGrossHuf,
                row.GrossHufDifference,
                row.HufResidual,
                row.HufOnlyVat,
                row.AuditPositiveNominal,
                row.AuditNegativeNominal,
                row.AuditPositiveHuf,
                row.AuditNegativeHuf,
                row.AuditRecordedRateMin,
                row.AuditRecordedRateMax,
                row.StatusLabel);
        }

        return dt;
    }

    private static DataTable BuildInvoiceGapTable(NavAuditComparisonViewModel vm)
    {
        // Short four-column gap table used only by the fallback export.
        var dt = new DataTable("Sorszám lyukak");
        dt.Columns.Add("Prefix");
        dt.Columns.Add("Hiányzó kezdet");
        dt.Columns.Add("Hiányzó vége");
        dt.Columns.Add("Hiányzó db");

        foreach (var r in vm.InvoiceGapRows)
            dt.Rows.Add(r.Prefix, r.RangeFirstInvoice, r.RangeLastInvoice, r.RangeSize?.ToString(CultureInfo.InvariantCulture));

        return dt;
    }

    private static DataTable BuildInvoiceSeriesTable(
        IReadOnlyList<InvoiceGapRow> rows)
    {
        // Detailed serial-range table for the invoice-serial tab. Most of its counters are long
        // columns, and its dates are DateTime.
        var dt = new DataTable("Sorszám lyukak");
        dt.Columns.Add("Kibocsátó adószáma");
        dt.Columns.Add("Sorozat előtagja");
        dt.Columns.Add("Sorszámformátum");
        dt.Columns.Add("Kitöltött szélesség", typeof(long));
        dt.Columns.Add("Első számlaszám");
        dt.Columns.Add("Utolsó számlaszám");
        // Typed object so one column can hold the long or the string that ExactSeriesExportCount
        // returns.
        dt.Columns.Add("Tartomány elemszáma", typeof(object));
        dt.Columns.Add("Első számlaszám az időszakban");
        dt.Columns.Add("Utolsó számlaszám az időszakban");
        dt.Columns.Add("Okirat az időszakban", typeof(long));
        dt.Columns.Add("Különböző sorszám az időszakban", typeof(long));
        dt.Columns.Add("Eredeti okirat", typeof(long));
        dt.Columns.Add("Sztornóokirat", typeof(long));
        dt.Columns.Add("Módosító okirat", typeof(long));
        dt.Columns.Add("Hiányzó tartomány a sorozatban", typeof(long));
        // Object for the same reason: the missing-serial count may be too large for a long and is
        // then stored as text.
        dt.Columns.Add("Hiányzó sorszám a sorozatban", typeof(object));
        dt.Columns.Add("Köztes sorszám időszakon kívül", typeof(long));
        dt.Columns.Add("Köztes sorszám dátum nélkül", typeof(long));
        dt.Columns.Add("Eltérő írásmódú sorszám", typeof(long));
        dt.Columns.Add("Ismételt sorszám", typeof(long));
        dt.Columns.Add("Előző számla");
        dt.Columns.Add("Következő számla");
        dt.Columns.Add("Első betöltött dátum", typeof(DateTime));
        dt.Columns.Add("Utolsó betöltött dátum", typeof(DateTime));
        dt.Columns.Add("NAV-azonosító", typeof(long));
        dt.Columns.Add("NAV-számlaszám");
        dt.Columns.Add("NAV-dátum", typeof(DateTime));
        dt.Columns.Add("Állapot");

        foreach (var row in rows)
        {
            // Both BigInteger counts pass through ExactSeriesExportCount, and the other values go
            // in unchanged, in column order.
            dt.Rows.Add(
                row.IssuerTaxNumber,
                row.Prefix,
                row.SerialFormatLabel,
                row.MinimumWidth,
                row.DisplayFirstInvoice,
                row.DisplayLastInvoice,
                ExactSeriesExportCount(row.RangeSize),
                row.PeriodFirstInvoice,
                row.PeriodLastInvoice,
                row.InvoiceCountInPeriod,
                row.SerialCountInPeriod,
                row.OriginalCount,
                row.StornoCount,
                row.ModifyCount,
                row.GapRangeCount,
                ExactSeriesExportCount(row.MissingSerialCount),
                row.OutsidePeriodCount,
                row.UndatedCount,
                row.SpellingCollisions,
                row.RepeatedSerials,
                row.PreviousInvoice,
                row.NextInvoice,
                row.FirstObservedDate,
                row.LastObservedDate,
                row.NavId,
                row.ObservedInvoice,
                row.ObservedInvoiceDate,
                row.StatusLabel);
        }

        return dt;
    }

    private static object ExactSeriesExportCount(
        System.Numerics.BigInteger? count)
    {
        // A missing count becomes DBNull.Value, which the CSV writer outputs as an empty field.
        if (count is null)
            return DBNull.Value;

        // Counts up to fifteen nines (999,999,999,999,999) are cast to long and exported as
        // numbers; larger counts become invariant decimal text so no digit is lost. For example,
        // 1000 becomes the long 1000, while 10^15 becomes the string "1000000000000000".
        return count.Value <= 999999999999999L
            ? (long)count.Value
            : count.Value.ToString(CultureInfo.InvariantCulture);
    }
    #endregion
}
