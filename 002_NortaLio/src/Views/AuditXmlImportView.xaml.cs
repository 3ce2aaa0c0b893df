/*
 * Lets the user pick an XML file and import it into the currently open company database. The view
 * model exists only when a company is open with a file path. Without one, the constructor returns
 * early, DataContext stays unset and the import button does nothing. After a file is picked and
 * the warning is confirmed, the path is set on the view model and PrepareForImport runs. A modal
 * progress dialog that shares the same view model then carries out the import.
 */
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.Models;
using NortaLio.Services.Interfaces;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace NortaLio.Views
{
    public partial class AuditXmlImportView : UserControl, NortaLio.Helpers.IContextHelpProvider
    {
        public string DocumentationPath => "fajl/auditxml_import/";
        private AuditXmlImportViewModel? _viewModel;

        public AuditXmlImportView()
        {
            InitializeComponent();

            // Both checks are needed because the open-company flag alone does not ensure a path
            // the view model can use.
            if (!AppSettings.Instance.HasOpenCompany || string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath))
                return;

            var dbService = App.Current.Services.GetRequiredService<IDatabaseService>();
            _viewModel = new AuditXmlImportViewModel(dbService, AppSettings.Instance.OpenCompanyFilePath);
            DataContext = _viewModel;

            // Unloaded can fire more than once if the control leaves and rejoins the tree, so
            // Cleanup may run repeatedly.
            Unloaded += (s, e) => _viewModel?.Cleanup();
        }

        private void ImportAuditXml_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel == null) return;

            var openFileDialog = new OpenFileDialog
            {
                Filter = "XML fájlok (*.xml)|*.xml|Minden fájl (*.*)|*.*",
                Title = "Válasszon AuditXML fájlt"
            };

            if (openFileDialog.ShowDialog() != true)
                return;

            // The prompt warns that earlier imported data is erased first. Only an explicit Yes
            // continues; anything else aborts before the view model is touched.
            var result = MessageBox.Show(
                "A betöltés előtt minden korábban betöltött AuditXML adat törlésre kerül.\n\nFolytatja?",
                "Megerősítés",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;

            _viewModel.SelectedFilePath = openFileDialog.FileName;
            _viewModel.PrepareForImport();

            var progressWindow = new AuditXmlImportProgressDialog(_viewModel)
            {
                Owner = Window.GetWindow(this)
            };
            progressWindow.ShowDialog();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            window?.Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(this.DocumentationPath);
        }
    }
}
