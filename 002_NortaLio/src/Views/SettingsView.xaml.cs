/*
 * A settings panel whose close button closes the hosting window; with no host window, nothing
 * happens.
 */
using System.Windows;
using System.Windows.Controls;

namespace NortaLio.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
