/*
 * Loads a general-ledger statement for the open company, filters it for display, and exports the
 * visible rows to a PDF table. LoadDataAsync runs GetGeneralLedgerStatement through Task.Run.
 * There, one SQL query returns turnover, balance, item count and amount extremes per code, and
 * PopulateMonthlyBalances then adds per-month balances by matching account-code prefixes. Every
 * loaded row is kept in _allStatements. ApplyFilters copies the rows that pass the show toggles
 * into Statements and recomputes the totals, and it reruns whenever one of those toggles changes.
 * ExportToPdf renders Statements with QuestPDF and switches to a wider monthly layout when
 * ShowMonthlyBreakdown is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NortaLio.Models;
using NortaLio.Services.Interfaces;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;

namespace NortaLio.ViewModels;

public partial class GeneralLedgerStatementViewModel : ObservableObject
{
    /// <summary>
    /// Used only to open the read-only connection in GetGeneralLedgerStatement.
    /// </summary>
    private readonly IDatabaseService _databaseService;

    /// <summary>
    /// Rows currently shown, a filtered subset of _allStatements. ApplyFilters clears and refills
    /// this same instance and never replaces it, so bindings to the generated Statements property
    /// keep pointing at one collection.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<GeneralLedgerStatement> _statements = new();

    /// <summary>
    /// True for the span of LoadDataAsync, including runs that end in an error.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// ShowAccounts admits rows with Tipus "S" and ShowSummaries admits rows with Tipus "O". Rows
    /// of any other type are never shown, whatever the toggles.
    /// </summary>
    [ObservableProperty]
    private bool _showAccounts = true;

    [ObservableProperty]
    private bool _showSummaries = true;

    /// <summary>
    /// When false, rows whose Egyenleg is exactly zero are hidden, even if their Tartozik or
    /// Kovetel is non-zero.
    /// </summary>
    [ObservableProperty]
    private bool _showZeroBalances = true;

    /// <summary>
    /// Has no change hook, so toggling it does not refilter the screen. Only ExportToPdf reads it,
    /// to choose the PDF layout.
    /// </summary>
    [ObservableProperty]
    private bool _showMonthlyBreakdown;

    /// <summary>
    /// Display strings written by ApplyFilters for the visible non-summary rows. They read "0"
    /// until the first load.
    /// </summary>
    [ObservableProperty]
    private string _osszTartozik = "0";

    [ObservableProperty]
    private string _osszKovetel = "0";

    [ObservableProperty]
    private string _osszEgyenleg = "0";

    /// <summary>
    /// Item total of the visible non-summary rows, kept as a number so the PDF totals row can
    /// format it itself.
    /// </summary>
    [ObservableProperty]
    private int _osszTetelek;

    /// <summary>
    /// Summary line of the last successful load. It is set only after a query completes.
    /// </summary>
    [ObservableProperty]
    private string _queryStatistics = string.Empty;

    /// <summary>
    /// Every row of the last successful load, unfiltered. Only LoadDataAsync writes it and only
    /// ApplyFilters reads it, so changing a filter never re-queries the database.
    /// </summary>
    private ObservableCollection<GeneralLedgerStatement> _allStatements = new();

    public GeneralLedgerStatementViewModel(IDatabaseService databaseService)
    {
        _databaseService = databaseService;
        // QuestPDF will not generate a document until a license type is set. This is a
        // process-wide static setting, and it is in place before ExportToPdf can run.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// The toolkit calls these hooks after the generated setter stores a different value, so each
    /// real toggle change rebuilds Statements and the totals. Assigning the same value again does
    /// not trigger them.
    /// </summary>
    partial void OnShowAccountsChanged(bool value) => ApplyFilters();

    partial void OnShowSummariesChanged(bool value) => ApplyFilters();

    partial void OnShowZeroBalancesChanged(bool value) => ApplyFilters();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        // When no company database is open, the method returns at once and IsLoading is never
        // raised.
        if (!CompanyGuard.RequireOpen()) return;

        IsLoading = true;
        try
        {
            // The stopwatch covers only the work inside Task.Run, including the monthly-balance
            // pass. The refill and filtering that follow are not timed.
            var stopwatch = Stopwatch.StartNew();

            // The query and row mapping run on a pool thread via Task.Run. The collections are
            // touched only after the await.
            var statements = await Task.Run(() =>
            {
                return GetGeneralLedgerStatement(CompanyGuard.DatabasePath);
            });

            stopwatch.Stop();

            // _allStatements is cleared only after the query has succeeded. If the query throws,
            // the previous rows and the current view stay as they were.
            _allStatements.Clear();
            foreach (var statement in statements)
            {
                _allStatements.Add(statement);
            }

            // Rebuilds Statements and the totals from the new rows under the current toggles.
            ApplyFilters();

            // The row count is that of all loaded rows, not of the filtered ones. For example,
            // 1250 loaded rows with 300 visible still reports 1250.
            QueryStatistics = $"Lekérdezés: {stopwatch.ElapsedMilliseconds} ms • Sorok száma: {statements.Count:N0} • Utolsó frissítés: {DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            // Any exception from the query or the mapping ends here as an error dialog. The
            // finally block still lowers IsLoading.
            Dialog.Error($"Hiba történt az adatok betöltése során:\n\n{ex.Message}", "Hiba");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ExportToPdf()
    {
        try
        {
            // The check runs on the filtered Statements. When the toggles hide every row, the
            // export is refused even though data was loaded.
            if (Statements.Count == 0)
            {
                Dialog.Warning("Nincs exportálható adat!", "Figyelmeztetés");
                return;
            }

            // The suggested name carries a timestamp down to the second, so exports made in
            // different seconds get different default names.
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PDF fájl (*.pdf)|*.pdf",
                FileName = $"Főkönyvi_kivonat_{DateTime.Now:yyyy-MM-dd_HHmmss}.pdf",
                Title = "PDF export mentése"
            };

            // ShowDialog returns a nullable bool, and both false and null count as cancel, so
            // nothing is written.
            if (saveDialog.ShowDialog() != true) return;

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
            // The layout lambdas read these locals for the toggle and the rows. The monthly totals
            // and the item total in the last table row come instead from GetMonthlyTotal and
            // OsszTetelek.
            var showMonthlyBreakdown = ShowMonthlyBreakdown;
            var visibleStatements = Statements.ToList();
            // Twelve labels in calendar order, matching the month loops that run from 1 to 12 in
            // the data and totals rows.
            var monthlyHeaders = new[] { "Jan", "Feb", "Már", "Ápr", "Máj", "Jún", "Júl", "Aug", "Szep", "Okt", "Nov", "Dec" };

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The monthly layout has 20 columns against 9. It therefore gets an A3
                    // landscape page with smaller margins and a smaller default font.
                    page.Size(showMonthlyBreakdown ? PageSizes.A3.Landscape() : PageSizes.A4.Landscape());
                    page.Margin(showMonthlyBreakdown ? 20 : 40);
                    page.DefaultTextStyle(x => x.FontSize(showMonthlyBreakdown ? 7 : 10).FontFamily("Arial"));

                    page.Header()
                        .Column(column =>
                        {
                            column.Item().Row(row =>
                            {
                                row.RelativeItem().Column(titleColumn =>
                                {
                                    titleColumn.Item().Text("Főkönyvi kivonat")
                                        .FontSize(20).Bold().FontColor("#7C3AED");
                                    titleColumn.Item().PaddingTop(3).Text("Főkönyvi számlákon összegzett forgalom és egyenleg")
                                        .FontSize(10).FontColor(Colors.Grey.Darken2);
                                });

                                row.AutoItem().PaddingLeft(20).AlignRight().Column(infoColumn =>
                                {
                                    // The company name and tax number lines appear only when
                                    // company info is available. The export timestamp below is
                                    // always printed.
                                    if (AppSettings.Instance.OpenCompanyInfo is { } companyInfo)
                                    {
                                        infoColumn.Item().AlignRight().Text(companyInfo.Cegnev)
                                            .FontSize(11).Bold().FontColor(Colors.Grey.Darken3);
                                        infoColumn.Item().AlignRight().Text("Adószám: " + companyInfo.Adoszam)
                                            .FontSize(9).FontColor(Colors.Grey.Darken1);
                                    }

                                    infoColumn.Item().PaddingTop(4).AlignRight().Text($"Exportálva: {DateTime.Now:yyyy. MM. dd. HH:mm}")
                                        .FontSize(8).FontColor(Colors.Grey.Medium);
                                });
                            });

                            column.Item().PaddingTop(10).PaddingBottom(5).LineHorizontal(1).LineColor("#7C3AED");
                        });

                    page.Content()
                        .PaddingTop(10)
                        .Column(column =>
                        {
                            // QuestPDF places table cells left to right and wraps to the next row
                            // after the last column. Every header, data and totals row below must
                            // therefore add exactly as many cells as are defined here: 20 with the
                            // monthly breakdown and 9 without. Adding or removing a column means
                            // changing all three parts together.
                            column.Item().Table(table =>
                            {
                                // Oszlopok
                                table.ColumnsDefinition(columns =>
                                {
                                    // Relative widths share the page width in proportion. Without
                                    // the monthly breakdown the weights add up to 16.4, so the
                                    // name column gets 3/16.4, about 18%. With it they add up to
                                    // 25.8, leaving the name column about 12%.
                                    columns.RelativeColumn(1.4f);  // Számlaszám
                                    columns.RelativeColumn(3);     // Számla neve
                                    columns.RelativeColumn(1.8f);   // Tartozik
                                    columns.RelativeColumn(1.8f);   // Követel

                                    if (showMonthlyBreakdown)
                                    {
                                        for (var i = 1; i <= 12; i++)
                                            columns.RelativeColumn(1.1f);

                                        columns.RelativeColumn(1.0f);   // tételek
                                        columns.RelativeColumn(1.2f);   // max
                                        columns.RelativeColumn(1.2f);   // min+
                                        columns.RelativeColumn(1.2f);   // min
                                    }
                                    else
                                    {
                                        columns.RelativeColumn(1.8f);   // egyenleg
                                        columns.RelativeColumn(1.2f);   // tételek
                                        columns.RelativeColumn(1.8f);   // max
                                        columns.RelativeColumn(1.8f);   // min+
                                        columns.RelativeColumn(1.8f);   // min
                                    }
                                });

                                // Header
                                table.Header(header =>
                                {
                                    // Header cells use CellStyle. QuestPDF repeats a table header
                                    // at the top of every page the table spans.
                                    header.Cell().Element(CellStyle)
                                        .Text("Számlaszám").FontSize(8).SemiBold();

                                    header.Cell().Element(CellStyle)
                                        .Text("Számla neve").FontSize(8).SemiBold();

                                    header.Cell().Element(CellStyle)
                                        .AlignRight().Text("Tartozik").FontSize(8).SemiBold();

                                    header.Cell().Element(CellStyle)
                                        .AlignRight().Text("Követel").FontSize(8).SemiBold();

                                    // The monthly layout swaps the balance column for twelve month
                                    // columns and keeps the item count and the three
                                    // extreme-amount columns. That gives 4 + 12 + 4 = 20 header
                                    // cells, against 4 + 5 = 9 in the other branch.
                                    if (showMonthlyBreakdown)
                                    {
                                        foreach (var monthHeader in monthlyHeaders)
                                        {
                                            header.Cell().Element(CellStyle)
                                                .AlignRight().Text(monthHeader).FontSize(7).SemiBold();
                                        }

                                        header.Cell().Element(CellStyle)
                                            .AlignRight().Text("Tételek").FontSize(8).SemiBold();

                                        header.Cell().Element(CellStyle)
                                            .AlignRight().Text("Legnagyobb").FontSize(8).SemiBold();

                                        header.Cell().Element(CellStyle)
                                            .AlignRight().Text("Legkisebb +").FontSize(8).SemiBold();

                                        header.Cell().Element(CellStyle)
                                            .AlignRight().Text("Legkisebb").FontSize(8).SemiBold();
                                    }
                                    else
                                    {
                                        header.Cell().Element(CellStyle)
                                            .AlignRight().Text("Egyenleg").FontSize(8).SemiBold();

                                        header.Cell().Element(CellStyle)
                                            .AlignRight().Text("Tételek").FontSize(8).SemiBold();

                                        header.Cell().Element(CellStyle)
                                            .AlignRight().Text("Legnagyobb").FontSize(8).SemiBold();

                                        header.Cell().Element(CellStyle)
                                            .AlignRight().Text("Legkisebb +").FontSize(8).SemiBold();

                                        header.Cell().Element(CellStyle)
                                            .AlignRight().Text("Legkisebb").FontSize(8).SemiBold();
                                    }
                                });

                                // Adatok
                                foreach (var stmt in visibleStatements)
                                {
                                    // Rows of type "O" get a light grey background and semi-bold
                                    // text in every cell, setting them apart from the other rows.
                                    bool isSummary = stmt.Tipus == "O";
                                    string bgColor = isSummary ? "#F9FAFB" : "#FFFFFF";
                                    // Data text shrinks to 6.5 in the monthly layout so 20 columns
                                    // fit. Header labels keep their own fixed sizes.
                                    float fontSize = showMonthlyBreakdown ? 6.5f : 8f;

                                    // Every data cell repeats the same thin bottom border and
                                    // padding. The text descriptor is kept in a variable so the
                                    // semi-bold style can be added only for summary rows.
                                    var codeCell = table.Cell().Element(x =>
                                        x.Background(bgColor).BorderBottom(0.5f)
                                         .BorderColor(Colors.Grey.Lighten3)
                                         .PaddingVertical(5)
                                         .PaddingHorizontal(4)
                                    ).Text(stmt.Tkod).FontSize(fontSize);
                                    if (isSummary) codeCell.SemiBold();

                                    var nameCell = table.Cell().Element(x =>
                                        x.Background(bgColor).BorderBottom(0.5f)
                                         .BorderColor(Colors.Grey.Lighten3)
                                         .PaddingVertical(5)
                                         .PaddingHorizontal(4)
                                    ).Text(stmt.Nev).FontSize(fontSize);
                                    if (isSummary) nameCell.SemiBold();

                                    var debitCell = table.Cell().Element(x =>
                                        x.Background(bgColor).BorderBottom(0.5f)
                                         .BorderColor(Colors.Grey.Lighten3)
                                         .PaddingVertical(5)
                                         .PaddingHorizontal(4)
                                         .AlignRight()
                                    ).Text(stmt.Tartozik.ToString("N2")).FontSize(fontSize);
                                    if (isSummary) debitCell.SemiBold();

                                    var creditCell = table.Cell().Element(x =>
                                        x.Background(bgColor).BorderBottom(0.5f)
                                         .BorderColor(Colors.Grey.Lighten3)
                                         .PaddingVertical(5)
                                         .PaddingHorizontal(4)
                                         .AlignRight()
                                    ).Text(stmt.Kovetel.ToString("N2")).FontSize(fontSize);
                                    if (isSummary) creditCell.SemiBold();

                                    // Month cells show the slots filled by
                                    // PopulateMonthlyBalances. A month with no items for the row's
                                    // prefix prints as zero.
                                    if (showMonthlyBreakdown)
                                    {
                                        for (var month = 1; month <= 12; month++)
                                        {
                                            // Month cells use 3 points of horizontal padding
                                            // instead of 4, because their columns are the
                                            // narrowest.
                                            var monthCell = table.Cell().Element(x =>
                                                x.Background(bgColor).BorderBottom(0.5f)
                                                 .BorderColor(Colors.Grey.Lighten3)
                                                 .PaddingVertical(5)
                                                 .PaddingHorizontal(3)
                                                 .AlignRight()
                                            ).Text(stmt.GetMonthlyBalance(month).ToString("N2")).FontSize(fontSize);
                                            if (isSummary) monthCell.SemiBold();
                                        }

                                        var countCell = table.Cell().Element(x =>
                                            x.Background(bgColor).BorderBottom(0.5f)
                                             .BorderColor(Colors.Grey.Lighten3)
                                             .PaddingVertical(5)
                                             .PaddingHorizontal(4)
                                             .AlignRight()
                                        ).Text(stmt.Tetelek.ToString("N0")).FontSize(fontSize);
                                        if (isSummary) countCell.SemiBold();

                                        var maxCell = table.Cell().Element(x =>
                                            x.Background(bgColor).BorderBottom(0.5f)
                                             .BorderColor(Colors.Grey.Lighten3)
                                             .PaddingVertical(5)
                                             .PaddingHorizontal(4)
                                             .AlignRight()
                                        ).Text(stmt.MaxAmount.ToString("N2")).FontSize(fontSize);
                                        if (isSummary) maxCell.SemiBold();

                                        var minPosCell = table.Cell().Element(x =>
                                            x.Background(bgColor).BorderBottom(0.5f)
                                             .BorderColor(Colors.Grey.Lighten3)
                                             .PaddingVertical(5)
                                             .PaddingHorizontal(4)
                                             .AlignRight()
                                        ).Text(stmt.MinPositiveAmount.ToString("N2")).FontSize(fontSize);
                                        if (isSummary) minPosCell.SemiBold();

                                        var minCell = table.Cell().Element(x =>
                                            x.Background(bgColor).BorderBottom(0.5f)
                                             .BorderColor(Colors.Grey.Lighten3)
                                             .PaddingVertical(5)
                                             .PaddingHorizontal(4)
                                             .AlignRight()
                                        ).Text(stmt.MinAmount.ToString("N2")).FontSize(fontSize);
                                        if (isSummary) minCell.SemiBold();
                                    }
                                    else
                                    {
                                        // The balance cell comes first here, keeping the cell
                                        // order in step with the header of the standard layout.
                                        var balanceCell = table.Cell().Element(x =>
                                            x.Background(bgColor).BorderBottom(0.5f)
                                             .BorderColor(Colors.Grey.Lighten3)
                                             .PaddingVertical(5)
                                             .PaddingHorizontal(4)
                                             .AlignRight()
                                        ).Text(stmt.Egyenleg.ToString("N2")).FontSize(fontSize);
                                        if (isSummary) balanceCell.SemiBold();

                                        var countCell = table.Cell().Element(x =>
                                            x.Background(bgColor).BorderBottom(0.5f)
                                             .BorderColor(Colors.Grey.Lighten3)
                                             .PaddingVertical(5)
                                             .PaddingHorizontal(4)
                                             .AlignRight()
                                        ).Text(stmt.Tetelek.ToString("N0")).FontSize(fontSize);
                                        if (isSummary) countCell.SemiBold();

                                        var maxCell = table.Cell().Element(x =>
                                            x.Background(bgColor).BorderBottom(0.5f)
                                             .BorderColor(Colors.Grey.Lighten3)
                                             .PaddingVertical(5)
                                             .PaddingHorizontal(4)
                                             .AlignRight()
                                        ).Text(stmt.MaxAmount.ToString("N2")).FontSize(fontSize);
                                        if (isSummary) maxCell.SemiBold();

                                        var minPosCell = table.Cell().Element(x =>
                                            x.Background(bgColor).BorderBottom(0.5f)
                                             .BorderColor(Colors.Grey.Lighten3)
                                             .PaddingVertical(5)
                                             .PaddingHorizontal(4)
                                             .AlignRight()
                                        ).Text(stmt.MinPositiveAmount.ToString("N2")).FontSize(fontSize);
                                        if (isSummary) minPosCell.SemiBold();

                                        var minCell = table.Cell().Element(x =>
                                            x.Background(bgColor).BorderBottom(0.5f)
                                             .BorderColor(Colors.Grey.Lighten3)
                                             .PaddingVertical(5)
                                             .PaddingHorizontal(4)
                                             .AlignRight()
                                        ).Text(stmt.MinAmount.ToString("N2")).FontSize(fontSize);
                                        if (isSummary) minCell.SemiBold();
                                    }
                                }

                                // Összesen sor
                                table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).Text("").FontColor(Colors.White);
                                // The totals row starts with an empty cell in the account-number
                                // column, so this label lands under the account name.
                                table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).Text("ÖSSZESEN:").FontSize(9).Bold().FontColor(Colors.White);
                                // The totals are summed from the visible non-summary rows, so the
                                // exported totals keep their decimals.
                                table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).AlignRight().Text(visibleStatements.Where(s => s.Tipus != "O").Sum(s => s.Tartozik).ToString("N2")).FontSize(9).Bold().FontColor(Colors.White);
                                table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).AlignRight().Text(visibleStatements.Where(s => s.Tipus != "O").Sum(s => s.Kovetel).ToString("N2")).FontSize(9).Bold().FontColor(Colors.White);

                                // Each month total comes from GetMonthlyTotal, which applies the
                                // same non-summary rule over Statements.
                                if (showMonthlyBreakdown)
                                {
                                    for (var month = 1; month <= 12; month++)
                                    {
                                        table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).AlignRight().Text(GetMonthlyTotal(month).ToString("N2")).FontSize(9).Bold().FontColor(Colors.White);
                                    }

                                    // After the item total, three empty cells fill the
                                    // extreme-amount columns, which have no total, completing 20
                                    // cells in the row.
                                    table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).AlignRight().Text(OsszTetelek.ToString("N0")).FontSize(9).Bold().FontColor(Colors.White);
                                    table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).Text("");
                                    table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).Text("");
                                    table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).Text("");
                                }
                                else
                                {
                                    // The standard totals row has 9 cells: the four before this
                                    // one, then balance, item count and three blanks.
                                    table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).AlignRight().Text(visibleStatements.Where(s => s.Tipus != "O").Sum(s => s.Egyenleg).ToString("N2")).FontSize(9).Bold().FontColor(Colors.White);
                                    table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).AlignRight().Text(OsszTetelek.ToString("N0")).FontSize(9).Bold().FontColor(Colors.White);
                                    table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).Text("");
                                    table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).Text("");
                                    table.Cell().Element(x => x.Background("#7C3AED").PaddingVertical(10).PaddingHorizontal(4)).Text("");
                                }
                            });
                        });

                    // The footer repeats on every page, with the version at the left, the page
                    // counter in the centre and the export date at the right.
                    page.Footer()
                        .BorderTop(1)
                        .BorderColor(Colors.Grey.Lighten2)
                        .PaddingTop(10)
                        .Row(row =>
                        {
                            row.RelativeItem().AlignLeft().Text($"Business Data Wizard v{version}")
                                .FontSize(8).FontColor(Colors.Grey.Medium);

                            // QuestPDF fills in the current page number and the page total while
                            // rendering, giving text such as "Oldal 2 / 5".
                            row.RelativeItem().AlignCenter().Text(text =>
                            {
                                text.Span("Oldal ");
                                text.CurrentPageNumber();
                                text.Span(" / ");
                                text.TotalPages();
                            });

                            row.RelativeItem().AlignRight().Text($"{DateTime.Now:yyyy. MM. dd.}")
                                .FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                });
            }).GeneratePdf(saveDialog.FileName);

            // Reached only after the document has been generated and written. Opening goes through
            // the shell, so the file's associated application handles it. A failure to open is
            // reported as a warning, apart from export errors.
            if (Dialog.Confirm($"A PDF fájl sikeresen létrehozva:\n{saveDialog.FileName}\n\nSzeretné megnyitni a fájlt?", "Siker"))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = saveDialog.FileName,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Dialog.Warning($"Nem sikerült megnyitni a fájlt:\n\n{ex.Message}", "Hiba");
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures in building or writing the PDF, so a failed export ends in a dialog
            // and does not propagate out of the command.
            Dialog.Error($"Hiba történt a PDF export során:\n\n{ex.Message}", "Hiba");
        }
    }

    /// <param name="container">Cella konténer, amelyre a keret és a belső margó vonatkozik.</param>
    /// <returns>A beállításokkal ellátott konténer.</returns>
    internal static IContainer CellStyle(IContainer container)
    {
        // Used only for header cells. It gives a 2-point purple bottom border and 8 points of
        // vertical padding, against the data cells' 0.5-point grey border and 5 points of padding.
        return container
            .BorderBottom(2)
            .BorderColor("#7C3AED")
            .PaddingVertical(8)
            .PaddingHorizontal(4);
    }

    private void ApplyFilters()
    {
        // The collection is cleared and then refilled one item at a time, so bound views see a
        // reset followed by one add per kept row.
        Statements.Clear();

        decimal totalTartozik = 0;
        decimal totalKovetel = 0;
        decimal totalEgyenleg = 0;
        int totalTetelek = 0;

        foreach (var statement in _allStatements)
        {
            // A row must match an enabled type toggle. With ShowAccounts off and ShowSummaries on,
            // only "O" rows stay visible, and all four totals then come out as zero because such
            // rows never enter the sums.
            if (!((statement.Tipus == "S" && ShowAccounts) || (statement.Tipus == "O" && ShowSummaries))) continue;
            // The zero-balance filter runs after the type filter and applies to rows of both
            // types.
            if (!ShowZeroBalances && statement.Egyenleg == 0) continue;

            Statements.Add(statement);

            // Only rows whose type is not "O" feed the totals. For example, visible S rows with
            // Tartozik 100 and 250 plus an O row with 350 give a Tartozik total of 350, not 700.
            if (statement.Tipus != "O")
            {
                totalTartozik += statement.Tartozik;
                totalKovetel += statement.Kovetel;
                totalEgyenleg += statement.Egyenleg;
                totalTetelek += statement.Tetelek;
            }
        }

        // The totals are stored as grouped strings with no decimals, e.g. 1234567.89 becomes "1
        // 234 568" in a space-grouping culture. The PDF export sums the visible rows itself and
        // does not read these strings.
        OsszTartozik = totalTartozik.ToString("N0");
        OsszKovetel = totalKovetel.ToString("N0");
        OsszEgyenleg = totalEgyenleg.ToString("N0");
        // The item total stays an int, with no formatting, so the PDF totals row can print it
        // directly.
        OsszTetelek = totalTetelek;
    }

    private List<GeneralLedgerStatement> GetGeneralLedgerStatement(string databasePath)
    {
        var statements = new List<GeneralLedgerStatement>();

        // The connection stays open until this method returns. PopulateMonthlyBalances reuses it,
        // so the monthly pass has to run inside this method.
        using var connection = _databaseService.OpenReadOnlyConnection(databasePath);
        using var command = connection.CreateCommand();

        // acct_amounts counts each item once under its tszamla and once under its kszamla,
        // skipping blank or NULL codes. Per code it takes the largest absolute amount, the
        // smallest positive amount and the smallest amount, so amounts 100, -20 and 50 give 100,
        // 50 and -20. lvl_amounts gives each code in auditxml_osszesito_szintek the extremes over
        // every account code starting with it. amounts stacks both lists, which are LEFT JOINed to
        // the view rows by code and ordered by the view's sort_key.
        command.CommandText = @"
            WITH acct_amounts AS (
                SELECT
                    kod,
                    MAX(ABS(osszeg)) AS max_amount,
                    MIN(CASE WHEN osszeg > 0 THEN osszeg END) AS min_positive_amount,
                    MIN(osszeg) AS min_amount
                FROM (
                    SELECT
                        tszamla AS kod,
                        osszeg
                    FROM auditxml_tetelek
                    WHERE tszamla IS NOT NULL
                      AND tszamla <> ''

                    UNION ALL

                    SELECT
                        kszamla AS kod,
                        osszeg
                    FROM auditxml_tetelek
                    WHERE kszamla IS NOT NULL
                      AND kszamla <> ''
                ) t
                GROUP BY kod
            ),

            lvl_amounts AS (
                SELECT
                    l.szamlaszam AS kod,
                    MAX(a.max_amount) AS max_amount,
                    MIN(a.min_positive_amount) AS min_positive_amount,
                    MIN(a.min_amount) AS min_amount
                FROM auditxml_osszesito_szintek l
                INNER JOIN acct_amounts a
                        ON a.kod LIKE l.szamlaszam || '%'
                GROUP BY l.szamlaszam
            ),

            amounts AS (
                SELECT
                    kod,
                    max_amount,
                    min_positive_amount,
                    min_amount
                FROM acct_amounts

                UNION ALL

                SELECT
                    kod,
                    max_amount,
                    min_positive_amount,
                    min_amount
                FROM lvl_amounts
            )

            SELECT
                gl.tkod,
                gl.nev,
                gl.tipus,
                gl.tartozik,
                gl.kovetel,
                gl.egyenleg,
                gl.tetelek,
                a.max_amount,
                a.min_positive_amount,
                a.min_amount
            FROM v_general_ledger_statement gl
            LEFT JOIN amounts a
                   ON a.kod = gl.tkod
            ORDER BY gl.sort_key;";

        // Rows are added in the order the query returns them, which is the order used on screen
        // and in the PDF.
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A NULL text column comes back as DBNull, whose ToString gives an empty string.
            // Tartozik, Kovetel and Egyenleg are read with GetDecimal and no NULL check. tetelek
            // is read as 64-bit and narrowed with Convert.ToInt32, which throws above the int
            // range. The extreme columns are NULL when the LEFT JOIN found no amounts for the
            // code, and they become 0.
            statements.Add(new GeneralLedgerStatement
            {
                Tkod = reader["tkod"]?.ToString() ?? string.Empty,
                Nev = reader["nev"]?.ToString() ?? string.Empty,
                Tipus = reader["tipus"]?.ToString() ?? string.Empty,
                Tartozik = reader.GetDecimal(reader.GetOrdinal("tartozik")),
                Kovetel = reader.GetDecimal(reader.GetOrdinal("kovetel")),
                Egyenleg = reader.GetDecimal(reader.GetOrdinal("egyenleg")),
                Tetelek = reader.IsDBNull(reader.GetOrdinal("tetelek"))
                    ? 0
                    : Convert.ToInt32(reader.GetInt64(reader.GetOrdinal("tetelek"))),

                MaxAmount = reader.IsDBNull(reader.GetOrdinal("max_amount")) ? 0m : reader.GetDecimal(reader.GetOrdinal("max_amount")),
                MinPositiveAmount = reader.IsDBNull(reader.GetOrdinal("min_positive_amount")) ? 0m : reader.GetDecimal(reader.GetOrdinal("min_positive_amount")),
                MinAmount = reader.IsDBNull(reader.GetOrdinal("min_amount")) ? 0m : reader.GetDecimal(reader.GetOrdinal("min_amount"))
            });
        }

        // Runs only after every row has been read, since it walks the finished list, and while the
        // connection is still open.
        PopulateMonthlyBalances(connection, statements);
        return statements;
    }

    /// <summary>
    /// Fills the twelve monthly slots of each statement with the summed monthly balances of every
    /// account whose code begins with that statement's Tkod.
    /// </summary>
    private void PopulateMonthlyBalances(DbConnection connection, List<GeneralLedgerStatement> statements)
    {
        // With no statements there is nothing to fill, so the second query is skipped.
        if (statements.Count == 0)
            return;

        using var monthlyCommand = connection.CreateCommand();
        // The item date is teljdatum, falling back to sztdatum, and items with neither are
        // dropped. Each amount is added to its tszamla and subtracted from its kszamla, so 1000
        // booked in March with tszamla 161 and kszamla 454 gives 161 +1000 and 454 -1000 for month
        // 3. Grouping uses the month number only, so the same month of different years shares one
        // slot.
        monthlyCommand.CommandText = @"
            WITH t AS (
                SELECT
                    tszamla,
                    kszamla,
                    osszeg,
                    COALESCE(teljdatum, sztdatum) AS datum
                FROM auditxml_tetelek
                WHERE COALESCE(teljdatum, sztdatum) IS NOT NULL
            )
            SELECT account, MONTH(datum) AS month_num, SUM(balance) AS balance
            FROM (
                SELECT
                    tszamla AS account,
                    datum,
                    osszeg AS balance
                FROM t
                WHERE tszamla IS NOT NULL
                  AND tszamla <> ''

                UNION ALL

                SELECT
                    kszamla AS account,
                    datum,
                    -osszeg AS balance
                FROM t
                WHERE kszamla IS NOT NULL
                  AND kszamla <> ''
            ) monthly_balances
            GROUP BY account, MONTH(datum);";

        // Accumulate balances per account per month in memory
        var monthlyBalances = new Dictionary<string, decimal[]>(StringComparer.Ordinal);

        using var monthlyReader = monthlyCommand.ExecuteReader();
        while (monthlyReader.Read())
        {
            // Rows with a blank account or a NULL month are skipped, as are month numbers outside
            // 1 to 12. This keeps the slot indexing below within the array.
            var kod = monthlyReader["account"]?.ToString();
            if (string.IsNullOrWhiteSpace(kod) || monthlyReader.IsDBNull(monthlyReader.GetOrdinal("month_num")))
                continue;

            var month = Convert.ToInt32(monthlyReader.GetValue(monthlyReader.GetOrdinal("month_num")));
            if (month < 1 || month > 12)
                continue;

            // A NULL balance counts as zero.
            var balance = monthlyReader.IsDBNull(monthlyReader.GetOrdinal("balance"))
                ? 0m
                : monthlyReader.GetDecimal(monthlyReader.GetOrdinal("balance"));

            // An account gets its array the first time it appears, and slot 0 is never used, so
            // the month number indexes directly. Adding rather than assigning lets repeated
            // account and month rows accumulate.
            if (!monthlyBalances.TryGetValue(kod, out var slots))
            {
                slots = new decimal[13]; // indices 1..12 used
                monthlyBalances[kod] = slots;
            }

            slots[month] += balance;
        }

        // Propagate account balances up to all matching statement codes (prefix match)
        foreach (var statement in statements)
        {
            // A statement with Tkod "16" collects accounts "161" and "169". An account row "161"
            // gets its own figures plus those of any "1611". An empty Tkod would match every
            // account. The pass costs statements × accounts × 12 additions, using the same ordinal
            // comparison as the dictionary.
            foreach (var (kod, slots) in monthlyBalances)
            {
                if (!kod.StartsWith(statement.Tkod, StringComparison.Ordinal))
                    continue;

                for (var m = 1; m <= 12; m++)
                {
                    // The value is added onto the current slot, so this pass must run once on a
                    // freshly built list. A second run over the same statements would double every
                    // monthly figure.
                    statement.SetMonthlyBalance(m, statement.GetMonthlyBalance(m) + slots[m]);
                }
            }
        }
    }

    /// <summary>
    /// Sums one month over the visible rows whose type is not "O", the same row rule ApplyFilters
    /// uses for its totals. The PDF totals row calls it for months 1 to 12.
    /// </summary>
    private decimal GetMonthlyTotal(int month)
    {
        return Statements
            .Where(statement => statement.Tipus != "O")
            .Sum(statement => statement.GetMonthlyBalance(month));
    }
}
