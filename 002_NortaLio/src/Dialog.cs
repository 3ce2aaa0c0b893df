using System.Windows;

namespace NortaLio;

/// <summary>
/// Thin static facade over the application-wide dialog service so ViewModels can show dialogs.
/// </summary>
public static class Dialog
{
    /// <summary>Application-wide dialog implementation. MessageBoxDialogService by default.</summary>
    public static Services.IDialogService Current { get; set; } = new Services.MessageBoxDialogService();

    /// <summary>
    /// Each call reads Current at call time, so replacing Current redirects later messages, such as
    /// to a test double.
    /// </summary>
    public static void Info(string message, string title = "Információ") => Current.Info(message, title);
    public static void Warning(string message, string title = "Figyelmeztetés") => Current.Warning(message, title);
    public static void Error(string message, string title = "Hiba") => Current.Error(message, title);
    /// <summary>
    /// Returns whatever Current.Confirm reports, true meaning the user accepted.
    /// </summary>
    public static bool Confirm(string message, string title = "Megerősítés") => Current.Confirm(message, title);
}
