/*
 * Carries one invoice's identifying text and HUF amounts as settable properties, and its read-only
 * properties render each amount as N0 under the current culture, so 1234.56 shows as "1,235" under
 * en-US.
 */
using System.Runtime.CompilerServices;

namespace NortaLio.Models
{
    public class CompletenessRow
    {
        public string InvoiceNumber { get; set; } = string.Empty;
        public string SupplierOrCustomerName { get; set; } = string.Empty;
        public string TaxNumber { get; set; } = string.Empty;
        public string InvoiceDate { get; set; } = string.Empty;
        public decimal NetAmountHuf { get; set; }
        public decimal VatAmountHuf { get; set; }
        public decimal GrossAmountHuf { get; set; }
        public string NetAmountHufFormatted => NetAmountHuf.ToString("N0");
        public string VatAmountHufFormatted => VatAmountHuf.ToString("N0");
        public string GrossAmountHufFormatted => GrossAmountHuf.ToString("N0");
    }
}
