using System.Windows;
using NortaLio.ViewModels;

namespace NortaLio.Views
{
    public partial class AuditXmlImportProgressDialog : Window
    {
        private readonly AuditXmlImportViewModel _viewModel;

        public AuditXmlImportProgressDialog(AuditXmlImportViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// async void is required by the event signature; an exception from the await is not caught
        /// here.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.RunImportAsync();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void ProgressTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Deferred so the scroll happens after the new text is laid out; scrolling inside
            // TextChanged may not reach the real end.
            Dispatcher.BeginInvoke(() => ProgressTextBox.ScrollToEnd());
        }
    }
}
