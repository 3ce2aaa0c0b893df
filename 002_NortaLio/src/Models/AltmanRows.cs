/*
 * Two row shapes made only of strings: one holds an input metric with its value and notes, the
 * other a factor with its formula, ratio, weight and contribution. Every value defaults to an
 * empty string, never null.
 */
namespace NortaLio.Models
{
    public class AltmanInputRow
    {
        public string Metric { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
    }

    public class AltmanFactorRow
    {
        public string Factor { get; set; } = string.Empty;
        public string Formula { get; set; } = string.Empty;
        public string Ratio { get; set; } = string.Empty;
        public string Weight { get; set; } = string.Empty;
        public string Contribution { get; set; } = string.Empty;
    }
}
