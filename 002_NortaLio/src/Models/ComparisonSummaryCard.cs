/*
 * Holds one summary card's title, count, icon and severity; severity defaults to "Info".
 */
namespace NortaLio.Models
{
    public class ComparisonSummaryCard
    {
        public string Title { get; set; } = string.Empty;

        public int Count { get; set; }

        public string Icon { get; set; } = string.Empty;

        public string Severity { get; set; } = "Info";
    }
}
