namespace NortaLio.Services;

/// <summary>
/// Shows messages and questions to the user.
/// </summary>
public interface IDialogService
{
    void Info(string message, string title = "Információ");
    void Warning(string message, string title = "Figyelmeztetés");
    void Error(string message, string title = "Hiba");
    bool Confirm(string message, string title = "Megerősítés");
}
