/*
 * Holds one histogram row: a range label, its count and its percentage.
 */
namespace NortaLio.Models
{
    public sealed class MantissaHistogramRow
    {
        public string Range { get; set; } = string.Empty;

        public int Count { get; set; }

        public double Percentage { get; set; }
    }
}
