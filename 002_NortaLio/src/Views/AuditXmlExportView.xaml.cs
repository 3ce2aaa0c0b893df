/*
 * Code-behind for an export screen that builds its own view model directly instead of resolving it
 * from the service container, and wires the help and close buttons.
 */
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.ViewModels;

namespace NortaLio.Views
{
    public partial class AuditXmlExportView : UserControl, NortaLio.Helpers.IContextHelpProvider
    {
        public string DocumentationPath => "fajl/auditxml_export/";
        public AuditXmlExportView()
        {
            InitializeComponent();
            DataContext = new AuditXmlExportViewModel();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(this.DocumentationPath);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Window.GetWindow returns null when the control is not hosted in a window, and Close
            // is then skipped.
            var window = Window.GetWindow(this);
            window?.Close();
        }
    }
}
