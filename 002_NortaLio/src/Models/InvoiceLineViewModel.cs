/*
 * Flattens one parsed invoice line into display values: FromLineType copies the plain fields,
 * reads amounts and the VAT rate from the normal-amount block, and turns unit codes into short
 * Hungarian labels.
 */
namespace NortaLio.Models
{
    /// <summary>
    /// Számla tétel megjelenítési modellje
    /// </summary>
    public class InvoiceLineViewModel
    {
        public int LineNumber { get; set; }
        public string LineDescription { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public string UnitOfMeasure { get; set; } = string.Empty;
        public decimal UnitPriceHUF { get; set; }
        public decimal VatPercentage { get; set; }
        public decimal LineNetAmountHUF { get; set; }
        public decimal LineVatAmountHUF { get; set; }
        public decimal LineGrossAmountHUF { get; set; }

        /// <summary>
        /// Konvertálja a LineType-ot a megjelenítési modellre
        /// </summary>
        public static InvoiceLineViewModel FromLineType(LineType line)
        {
            // Every amount and the VAT rate come only from LineAmountsNormal; when that block or
            // any nested part is null, the value becomes 0, so a line without it shows zero
            // amounts rather than failing.
            return new InvoiceLineViewModel
            {
                LineNumber = line.LineNumber,
                LineDescription = line.LineDescription,
                Quantity = line.Quantity,
                UnitOfMeasure = TranslateUnitOfMeasure(line.UnitOfMeasure),
                UnitPriceHUF = line.UnitPriceHUF,
                VatPercentage = line.LineAmountsNormal?.LineVatRate?.VatPercentage ?? 0,
                LineNetAmountHUF = line.LineAmountsNormal?.LineNetAmountData?.LineNetAmountHUF ?? 0,
                LineVatAmountHUF = line.LineAmountsNormal?.LineVatData?.LineVatAmountHUF ?? 0,
                LineGrossAmountHUF = line.LineAmountsNormal?.LineGrossAmountData?.LineGrossAmountNormalHUF ?? 0
            };
        }

        /// <summary>
        /// Fordítja az angol unit-of-measure kódokat magyarra
        /// </summary>
        private static string TranslateUnitOfMeasure(string unit)
        {
            // A null or empty unit is returned unchanged, which also keeps ToUpper from being
            // called on null.
            if (string.IsNullOrEmpty(unit)) return unit;
            
            // Matching is case-insensitive through ToUpper, so "piece" and "PIECE" both give "db";
            // any code not listed is returned in its original spelling.
            return unit.ToUpper() switch
            {
                "PIECE" => "db",
                "HOUR" => "óra",
                "DAY" => "nap",
                "MONTH" => "hó",
                "YEAR" => "év",
                "KILOGRAM" => "kg",
                "TON" => "tonna",
                "LITER" => "liter",
                "METER" => "méter",
                "SQUARE_METER" => "m²",
                "CUBIC_METER" => "m³",
                _ => unit
            };
        }
    }
}
