/*
 * Static helpers lay out a two-column Excel sheet: a coloured title band, then label/value rows
 * with alternating shading and a thin bottom border. Both helpers write at the row number passed
 * by reference and then move it down one row, so they can be called in sequence to stack sections.
 * The plain item classes default every string property to empty. FinancialDataRow turns a
 * dictionary keyed by year into fixed properties for six year columns.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ClosedXML.Excel;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using Markdig;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;
using Microsoft.SemanticKernel.Connectors.OpenAI;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace NortaLio.Views
{
    public partial class CompanyInfoWindow : Window, IContextHelpProvider
    {
        /// <summary>
        /// Static readonly, so it is built once and shared by all instances of the window.
        /// </summary>
        private static readonly MarkdownPipeline _markdownPipeline =
            new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .Build();

        /// <summary>
        /// Writes the title at currentRow and returns with currentRow one higher. For example, a
        /// call with currentRow = 5 fills row 5 and leaves currentRow at 6 for the next row.
        /// </summary>
        private static void AddExcelSectionHeader(IXLWorksheet ws, ref int currentRow, string title)
        {
            ws.Cell(currentRow, 1).Value = title;
            // The merge covers columns A and B, so the band spans both the label column and the
            // value column.
            ws.Range(currentRow, 1, currentRow, 2).Merge();
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 1).Style.Font.FontSize = 11;
            ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.White;
            ws.Cell(currentRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#1D4ED8");
            ws.Cell(currentRow, 1).Style.Alignment.Indent = 1;
            ws.Row(currentRow).Height = 20;
            currentRow++;
        }

        /// <summary>
        /// Puts the bold label in column A and the value in column B, with a null value written as
        /// "-". Column B wraps text, so long values make the row taller instead of spilling into
        /// other cells.
        /// </summary>
        private static void AddExcelRow(IXLWorksheet ws, ref int currentRow, string label, string value)
        {
            ws.Cell(currentRow, 1).Value = label;
            ws.Cell(currentRow, 1).Style.Font.Bold = true;
            ws.Cell(currentRow, 1).Style.Font.FontColor = XLColor.FromHtml("#374151");
            ws.Cell(currentRow, 1).Style.Alignment.Indent = 1;
            ws.Cell(currentRow, 2).Value = value ?? "-";
            ws.Cell(currentRow, 2).Style.Alignment.WrapText = true;

            // Shading depends on the absolute sheet row, not the position within a section. Rows 6
            // and 8 are shaded and row 7 is not, so a header that lands on an odd row changes
            // which rows of the next section get shaded.
            if (currentRow % 2 == 0)
            {
                ws.Cell(currentRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");
                ws.Cell(currentRow, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#F9FAFB");
            }

            // Both columns get the thin bottom border, so every row is separated even when it is
            // unshaded.
            ws.Range(currentRow, 1, currentRow, 2).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            ws.Range(currentRow, 1, currentRow, 2).Style.Border.BottomBorderColor = XLColor.FromHtml("#E5E7EB");
            currentRow++;
        }
    }

    public class FinancialSummaryItem
    {
        public string Period { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }

    public class ExtendedFinancialCard
    {
        public string Period { get; set; } = string.Empty;
        public string ReportType { get; set; } = string.Empty;
        public string NetRevenue { get; set; } = string.Empty;
        public string NetIncome { get; set; } = string.Empty;
        public string HeadCount { get; set; } = string.Empty;
    }

    public class PersonSummaryItem
    {
        public string Name { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }

    public class BankAccountItem
    {
        public string AccountNumber { get; set; } = string.Empty;
        public string BankDetails { get; set; } = string.Empty;
    }

    public class AuditorSummaryItem
    {
        public string Name { get; set; } = string.Empty;
        public string Details { get; set; } = string.Empty;
    }

    /// <summary>
    /// Each YearNNNN property reads YearValues on every access and returns "-" when the key is
    /// missing. For YearValues = {"2023": "1,200"}, Year2023 gives "1,200" and Year2024 gives "-".
    /// Keys outside 2020–2025 stay in the dictionary, but no property exposes them.
    /// </summary>
    public class FinancialDataRow
    {
        public string Year2020 => YearValues.TryGetValue("2020", out var value) ? value : "-";
        public string Year2021 => YearValues.TryGetValue("2021", out var value) ? value : "-";
        public string Year2022 => YearValues.TryGetValue("2022", out var value) ? value : "-";
        public string Year2023 => YearValues.TryGetValue("2023", out var value) ? value : "-";
        public string Year2024 => YearValues.TryGetValue("2024", out var value) ? value : "-";
        public string Year2025 => YearValues.TryGetValue("2025", out var value) ? value : "-";

        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Keys must be the exact year strings, such as "2022", because the lookups use the
        /// dictionary's default comparer.
        /// </summary>
        public Dictionary<string, string> YearValues { get; set; } = new Dictionary<string, string>();
    }
}
