/*
 * Invoice download screen whose view model is built from the open company's file path in the
 * application settings. Help opens the documentation path and close shuts the hosting window.
 */
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.ViewModels;

namespace NortaLio.Views
{
    public partial class NavInvoiceDownloadView : UserControl, IContextHelpProvider
    {
        public string DocumentationPath => "fajl/nav_invoice_download/";

        public NavInvoiceDownloadView()
        {
            InitializeComponent();

            // 🔥 Beállítjuk a DataContextet, ha van megnyitott cég
            if (AppSettings.Instance.HasOpenCompany && !string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
            {
                // When no company is open, or its path is empty, no DataContext is set here, so
                // bindings use any context inherited from the parent.
                var vm = new NavInvoiceDownloadViewModel(AppSettings.Instance.OpenCompanyFilePath);
                this.DataContext = vm;
            }
        }


        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(DocumentationPath);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }     

    }
}
