/*
 * One row of a partner concentration list; IsPareto80 holds while CumulativePct is at most 80, so
 * 80.0 counts but 80.1 does not.
 */
namespace NortaLio.Models
{
    public class PartnerConcentrationRow
    {
        public int Rank { get; set; }
        public string PartnerName { get; set; } = string.Empty;
        public string TaxNumber { get; set; } = string.Empty;
        public int TransactionCount { get; set; }
        public decimal TotalAmount { get; set; }
        public double SharePct { get; set; }
        public double CumulativePct { get; set; }
        public bool IsPareto80 => CumulativePct <= 80.0;
    }
}
