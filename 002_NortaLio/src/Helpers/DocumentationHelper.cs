using System;
using System.Diagnostics;
using System.Windows;

namespace NortaLio.Helpers
{
    public static class DocumentationHelper
    {
        private const string ProductionBaseUrl = "https://docs.vendor.example/bdw/";
        private const string DebugBaseUrl = "http://docs-dev.example:8000/bdw/";

        public static string GetDocumentationUrl(string? relativePath = null)
        {
            var baseUri = new Uri(GetBaseUrl(), UriKind.Absolute);
            if (string.IsNullOrWhiteSpace(relativePath))
                return baseUri.ToString();

            return new Uri(baseUri, relativePath.TrimStart('/')).ToString();
        }

        public static void Open(string? relativePath = null)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = GetDocumentationUrl(relativePath),
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Nem sikerült megnyitni az online súgót:\n\n{ex.Message}",
                    "Hiba", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static string GetBaseUrl()
        {
#if DEBUG
            return DebugBaseUrl;
#else
            return ProductionBaseUrl;
#endif
        }
    }
}
