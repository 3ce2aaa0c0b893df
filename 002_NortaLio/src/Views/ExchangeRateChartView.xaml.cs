/*
 * Exchange rate chart view that creates its own view model as data context and opens the chart's
 * documentation from the help button.
 */
using System.Windows;
using System.Windows.Controls;
using NortaLio.Helpers;
using NortaLio.ViewModels;

namespace NortaLio.Views;

public partial class ExchangeRateChartView : UserControl, IContextHelpProvider
{
    public string DocumentationPath => "elemzesek/exchange_rate_chart/";

    public ExchangeRateChartView()
    {
        InitializeComponent();
        DataContext = new ExchangeRateChartViewModel();
    }

    private void BtnHelp_Click(object sender, RoutedEventArgs e)
        => DocumentationHelper.Open(DocumentationPath);
}
