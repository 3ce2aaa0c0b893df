/*
 * Returns true for a row whose DatabaseFileInfo path points to the company the application
 * currently has open. In every other case it returns false, including when the value is not a
 * DatabaseFileInfo or no company is open.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;
using NortaLio.Models;

namespace NortaLio.Views
{
    public class IsOpenCompanyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DatabaseFileInfo companyInfo && AppSettings.Instance.HasOpenCompany 
                && !string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                try
                {
                    // Both paths are made absolute before comparison, so a relative path and an
                    // absolute path to the same file match, and letter case is ignored. An invalid
                    // path makes GetFullPath throw, and the catch turns that into false.
                    var openCompanyPath = Path.GetFullPath(AppSettings.Instance.OpenCompanyFilePath);
                    var rowCompanyPath = Path.GetFullPath(companyInfo.FilePath);
                    return string.Equals(openCompanyPath, rowCompanyPath, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way only.
            throw new NotSupportedException();
        }
    }
}
