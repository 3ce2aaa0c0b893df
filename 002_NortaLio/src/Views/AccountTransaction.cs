/*
 * Defines a plain data row for account postings and a one-way value converter that maps decimal
 * amounts to a sign flag for bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NortaLio.Views
{
#region "Data classes"
    /// <summary>
    /// Text properties default to empty strings rather than null, while optional amounts and dates
    /// are nullable.
    /// </summary>
    public class AccountTransaction
    {
        public int BizID { get; set; }
        public string Szamla { get; set; } = "";
        public string SzamlaNev { get; set; } = "";
        public string BizSzam { get; set; } = "";
        public decimal Osszeg { get; set; }
        public string Szoveg { get; set; } = "";
        public decimal? DevOsszeg { get; set; }
        public string DevNem { get; set; } = "";
        public decimal? AfaAlap { get; set; }
        public string AfaKulcs { get; set; } = "";
        public string PuAzo { get; set; } = "";
        public string PartnerNev { get; set; } = "";
        public string PartnerAdoszam { get; set; } = "";
        public string PartnerKod { get; set; } = "";
        public DateTime? TeljDatum { get; set; }
        public DateTime? FizHatarido { get; set; }
    }
#endregion
    
    public class PositiveNegativeConverter : IValueConverter
    {
        /// <summary>
        /// Returns true for zero or positive decimals and false for negatives; for example 0 gives
        /// true and -5.00 gives false.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is decimal amount)
            {
                // Nem negatív értéknél true, negatívnál false
                return amount >= 0 ? true : false;
            }
            // Any value that is not a boxed decimal, including null or a double, yields false.
            return false;
        }

        /// <summary>
        /// Converting back is not supported, so the converter only suits one-way bindings.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)

        {
            throw new NotSupportedException();
        }

    }
}
