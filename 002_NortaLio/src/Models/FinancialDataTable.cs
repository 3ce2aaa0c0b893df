namespace NortaLio.Models
{
    /// <summary>
    /// One financial table row of the Cégjelző registry (e.g. net revenue) with its yearly values.
    /// </summary>
    public class FinancialDataTable
    {
        public string? Name { get; set; }
        public List<FinancialDataPoint> Data { get; set; } = new();
    }

    public class FinancialDataPoint
    {
        public string Year { get; set; } = string.Empty;
        public decimal? Value { get; set; }
        public decimal Multiplier { get; set; }
        public string? Currency { get; set; }
    }
}
