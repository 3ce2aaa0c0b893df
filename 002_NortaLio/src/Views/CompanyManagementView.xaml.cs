/*
 * A management view that takes its view model from the dependency-injection container and uses it
 * as its DataContext. It loads the company list each time the view is loaded. It closes the
 * hosting window when a company opens successfully or when the close button is clicked. Its event
 * subscriptions to the view model are removed when the view unloads.
 */
using NortaLio.Helpers;
using NortaLio.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NortaLio.Views
{
    public partial class CompanyManagementView : System.Windows.Controls.UserControl, IContextHelpProvider
    {
        private CompanyManagementViewModel _viewModel;

        public string DocumentationPath => "fajl/company_management/";

        public CompanyManagementView()
        {
            InitializeComponent();
            
            // GetRequiredService throws if CompanyManagementViewModel is not registered, so
            // construction fails instead of leaving a null DataContext.
            _viewModel = App.Current.Services.GetRequiredService<CompanyManagementViewModel>();
            DataContext = _viewModel;
            
            _viewModel.CompanyOpenedSuccessfully += OnCompanyOpenedSuccessfully;
            _viewModel.CloseTabsAfterClosingCompany += OnCloseTabsAfterClosingCompany;
            
            // WPF can raise Loaded more than once, for example when the control is re-added to the
            // visual tree, and each time the list is reloaded.
            Loaded += async (s, e) =>
            {
                await _viewModel.LoadCompaniesCommand.ExecuteAsync(null);
            };

            Unloaded += (s, e) =>
            {
                if (_viewModel != null)
                {
                    _viewModel.CompanyOpenedSuccessfully -= OnCompanyOpenedSuccessfully;
                    _viewModel.CloseTabsAfterClosingCompany -= OnCloseTabsAfterClosingCompany;
                }
            };
        }

        private void OnCompanyOpenedSuccessfully(object? sender, EventArgs e)
        {
            // GetWindow returns null when the view is not hosted in a window, and the
            // null-conditional call then does nothing.
            Window.GetWindow(this)?.Close();
        }

        private async void CompaniesDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click with no selected row does nothing. The command's CanExecute is
            // checked before it runs, so the view model's own conditions are respected.
            if (_viewModel?.SelectedCompany == null) return;

            if (_viewModel.OpenCompanyCommand.CanExecute(null))
            {
                await _viewModel.OpenCompanyCommand.ExecuteAsync(null);
            }
        }

        private void OnCloseTabsAfterClosingCompany(object? sender, EventArgs e)
        {
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            DocumentationHelper.Open(DocumentationPath);
        }
    }
}
