/*
 * Shows an update prompt with a version line and release notes rendered from Markdown into a WPF
 * FlowDocument. The constructor sets the version text, binds the window to itself, then converts
 * the notes through one shared Markdig pipeline. It applies a common font and restyles top-level
 * tables with borders, a coloured header row and shaded rows. The Download and Later buttons
 * report the user's choice through DialogResult.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using Markdig;
using NortaLio.Helpers;

namespace NortaLio.Views
{
    public partial class UpdateReleaseNotesWindow : Window
    {
        /// <summary>
        /// Built once and shared by every instance; the advanced extensions include pipe tables,
        /// which StyleTables later restyles.
        /// </summary>
        private static readonly MarkdownPipeline MarkdownPipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .Build();

        public string UpdateVersionText { get; }

        public UpdateReleaseNotesWindow(string version, string releaseNotesMarkdown)
        {
            InitializeComponent();
            // Assigned before DataContext is set because the property raises no change
            // notification, so bindings must find the final value when they first resolve.
            UpdateVersionText = string.IsNullOrWhiteSpace(version)
                ? "Új verzió tölthető le."
                : $"Elérhető verzió: {version}";
            DataContext = this;
            ReleaseNotesViewer.Document = BuildReleaseNotesDocument(releaseNotesMarkdown);
        }

        private static FlowDocument BuildReleaseNotesDocument(string markdown)
        {
            // Null, empty or whitespace-only notes skip Markdig and yield a single fallback
            // paragraph with the same font as rendered notes.
            if (string.IsNullOrWhiteSpace(markdown))
            {
                return new FlowDocument(new Paragraph(new Run("Ehhez a frissítéshez nem érhető el részletes release notes.")))
                {
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 13
                };
            }

            var document = Markdig.Wpf.Markdown.ToFlowDocument(markdown, MarkdownPipeline);
            document.FontFamily = new FontFamily("Segoe UI");
            document.FontSize = 13;
            // Only blocks directly under the document are checked, so a table nested inside a list
            // or section keeps its default look.
            StyleTables(document);
            return document;
        }

        private static void StyleTables(FlowDocument document)
        {
            foreach (var block in document.Blocks)
            {
                if (block is not Table table)
                {
                    continue;
                }

                table.BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219));
                table.BorderThickness = new Thickness(1);
                table.CellSpacing = 0;
                table.Margin = new Thickness(0, 8, 0, 12);

                // Counts rows across all row groups of one table, so index 0 is the first row of
                // the first group and gets header styling.
                var rowIndex = 0;
                foreach (var rowGroup in table.RowGroups)
                {
                    foreach (var row in rowGroup.Rows)
                    {
                        foreach (var cell in row.Cells)
                        {
                            cell.BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219));
                            // Only right and bottom edges are drawn; together with the table's
                            // outer border and zero cell spacing, adjacent cells never show
                            // doubled lines.
                            cell.BorderThickness = new Thickness(0, 0, 1, 1);
                            cell.Padding = new Thickness(10, 6, 10, 6);

                            // Example: rows 0..4 get purple, none, grey, none, grey, because odd
                            // rows fall through both branches.
                            if (rowIndex == 0)
                            {
                                cell.Background = new SolidColorBrush(Color.FromRgb(109, 40, 217));
                                foreach (var innerBlock in cell.Blocks)
                                {
                                    // Only Paragraph blocks in header cells get white semi-bold
                                    // text; other block types keep their colour.
                                    if (innerBlock is Paragraph paragraph)
                                    {
                                        paragraph.Foreground = Brushes.White;
                                        paragraph.FontWeight = FontWeights.SemiBold;
                                    }
                                }
                            }
                            else if (rowIndex % 2 == 0)
                            {
                                cell.Background = new SolidColorBrush(Color.FromRgb(243, 244, 246));
                            }
                        }

                        rowIndex++;
                    }
                }
            }
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // With ShowDialog this closes the window and makes ShowDialog return true; Later
            // returns false the same way.
            DialogResult = true;
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
