using System;
using NortaLio.Models;

namespace NortaLio;

/// <summary>
/// Verifies that a company file is open before allowing operations that need a database connection.
/// </summary>
public static class CompanyGuard
{
    /// <summary>
    /// Both the flag and a non-empty path must hold, so a set flag with an empty or null path still
    /// counts as closed.
    /// </summary>
    public static bool IsOpen => AppSettings.Instance.HasOpenCompany && !string.IsNullOrEmpty(AppSettings.Instance.OpenCompanyFilePath);

    /// <summary>
    /// Throws rather than returning null, so callers should check IsOpen or RequireOpen first.
    /// </summary>
    public static string DatabasePath => AppSettings.Instance.OpenCompanyFilePath
        ?? throw new InvalidOperationException("Nincs megnyitott cég-adatbázis.");

    public static bool RequireOpen()
    {
        // Returns false after the user dismisses the warning.
        if (IsOpen) return true;
        Dialog.Warning("Nincs megnyitott cég! Kérem először nyisson meg egy céget.", "Figyelmeztetés");
        return false;
    }
}
