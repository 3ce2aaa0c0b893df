using NortaLio.Models;

namespace NortaLio.Services;

/// <summary>
/// A cég adatbázisában tárolt NAV technikai felhasználó (nav_technical_user, egy sor, nyílt
/// szövegként, ahogy a beállítások nézete menti).
/// </summary>
public static class NavTechnicalUserService
{
    /// <summary>Null, ha nincs sor vagy a fájl nem olvasható.</summary>
    public static NavTechnicalUser? GetTechnicalUser(string connectionString)
    {
        try
        {
            using var connection = DatabaseConnectionHelper.CreateReadOnlyConnection(connectionString);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT login, password, signing_key, exchange_key, tax_number, environment FROM nav_technical_user LIMIT 1";
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            string Text(int i) => reader.IsDBNull(i) ? string.Empty : reader.GetString(i);
            return new NavTechnicalUser
            {
                Login = Text(0), Password = Text(1), SigningKey = Text(2), ExchangeKey = Text(3), TaxNumber = Text(4),
                Environment = reader.IsDBNull(5) ? "TEST" : reader.GetString(5)
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
}
