/*
 * Shows the splash window for three seconds; the timer then stops itself, opens the main window
 * and closes the splash.
 */
using System;
using System.Windows;
using System.Windows.Threading;
namespace NortaLio;
public partial class SplashScreen : Window
{
private readonly DispatcherTimer _timer;
public SplashScreen()
{
InitializeComponent();
_timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
_timer.Tick += Timer_Tick;
_timer.Start();
}
private void Timer_Tick(object? sender, EventArgs e)
{
_timer.Stop();
var main = new MainWindow();
main.Show();
this.Close();
}
}
