/*
 * Shows modal WPF message boxes for IDialogService: three one-button notices that differ only in
 * icon and default title, plus a Yes/No question whose answer is returned as a bool.
 */
using System.Windows;
using NortaLio.Services;

namespace NortaLio.Services;

public sealed class MessageBoxDialogService : IDialogService
{
    public void Info(string message, string title = "Információ")
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public void Warning(string message, string title = "Figyelmeztetés")
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public void Error(string message, string title = "Hiba")
    {
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    public bool Confirm(string message, string title = "Megerősítés")
    {
        var r = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any result other than Yes gives false.
        return r == MessageBoxResult.Yes;
    }
}
