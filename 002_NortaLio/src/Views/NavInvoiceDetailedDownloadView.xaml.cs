/*
 * Hosts the detailed invoice download screen. The constructor builds its view model from the given
 * connection string and sets it as DataContext. The buttons open this view's documentation path or
 * close the containing window.
 */
using NortaLio.Helpers;
using NortaLio.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace NortaLio.Views
{
    public partial class NavInvoiceDetailedDownloadView : UserControl, IContextHelpProvider
    {
        public string DocumentationPath => "fajl/nav_invoice_detailed_download/";

        public NavInvoiceDetailedDownloadView(string connectionString)
        {
            InitializeComponent();
            DataContext = new NavInvoiceDetailedDownloadViewModel(connectionString);
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e) => DocumentationHelper.Open(DocumentationPath);
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
    }
}
