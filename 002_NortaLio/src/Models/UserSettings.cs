/*
 * Per-user settings object that is serialized to JSON, holding device licensing identifiers, a
 * license key, database, OpenAI, Excel export, last-opened-company and update channel preferences.
 * The last successful server check time is not serialized directly. Its JsonIgnore property
 * encrypts on set and decrypts on get through the string property that is serialized. The AES key
 * is derived by PBKDF2 from the machine name and user name, so a value written under another
 * machine or user reads back as null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace NortaLio.Models;

public class UserSettings
{
    // LicencRendszer: RenbeTo device identity
    public string? RenbeToDeviceToken { get; set; }
    public int? RenbeToTenantId { get; set; }
    public int? RenbeToSeatId { get; set; }
    public string? RenbeToAssignedLicenseKey { get; set; }
    public string? RenbeToLicenseType { get; set; }
    public string? RenbeToValidUntil { get; set; }
    public string? RenbeToDeviceName { get; set; }

    // LicencRendszer: license key
    public string? LicenseKey { get; set; }

    // LicencRendszer: last successful server check, stored encrypted
    [JsonIgnore]
    public DateTime? LastSuccessfulServerCheckUtc
    {
        // Decryption runs on every read, and stored text that is invalid or cannot be decrypted
        // yields null instead of throwing.
        get => DecryptDateTime(LastSuccessfulServerCheckEncrypted);
        // Assigning null stores null.
        set => LastSuccessfulServerCheckEncrypted = EncryptDateTime(value);
    }

    /// <summary>
    /// Holds the Base64 text of the 16-byte IV followed by the AES ciphertext.
    /// </summary>
    public string? LastSuccessfulServerCheckEncrypted { get; set; }

    /// <summary>
    /// This fixed salt feeds key derivation, and changing it leaves previously stored values
    /// unreadable.
    /// </summary>
    private static readonly byte[] _salt = "DimBDW$OfflineCheck#v1"u8.ToArray();

    private static byte[] DeriveKey()
    {
        // PBKDF2-SHA256 with 10,000 iterations yields a 32-byte AES-256 key. It is recomputed on
        // each call, so encryption and decryption must run with the same machine and user name.
        return Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName),
            _salt, 10000, HashAlgorithmName.SHA256, 32);
    }

    private static string? EncryptDateTime(DateTime? value)
    {
        if (value == null) return null;

        try
        {
            using var aes = Aes.Create();
            aes.Key = DeriveKey();
            // A fresh random IV makes the same time encrypt differently each time. The IV is
            // prepended to the ciphertext so decryption can recover it.
            aes.GenerateIV();

            // The round-trip format "O" keeps the DateTime Kind, which parsing with RoundtripKind
            // restores.
            var plainBytes = Encoding.UTF8.GetBytes(value.Value.ToString("O"));
            using var encryptor = aes.CreateEncryptor();
            var encrypted = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            var combined = new byte[aes.IV.Length + encrypted.Length];
            aes.IV.CopyTo(combined, 0);
            encrypted.CopyTo(combined, aes.IV.Length);
            return Convert.ToBase64String(combined);
        }
        catch { return null; }
    }

    private static DateTime? DecryptDateTime(string? encrypted)
    {
        if (string.IsNullOrEmpty(encrypted)) return null;

        try
        {
            var combined = Convert.FromBase64String(encrypted);
            // Input needs at least the 16-byte IV plus one ciphertext byte, and anything shorter
            // returns null before AES is used.
            if (combined.Length < 17) return null;

            using var aes = Aes.Create();
            aes.Key = DeriveKey();
            // This splits the layout written by EncryptDateTime into the first 16 bytes as IV and
            // the rest as ciphertext.
            aes.IV = combined[..16];

            using var decryptor = aes.CreateDecryptor();
            var decrypted = decryptor.TransformFinalBlock(combined, 16, combined.Length - 16);
            var str = Encoding.UTF8.GetString(decrypted);
            // A parse failure returns null, the same as any exception caught below.
            return DateTime.TryParse(str, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : null;
        }
        catch { return null; }
    }

    public string DuckDbDirectory { get; set; } = string.Empty;
    public string DatabaseType { get; set; } = "duckdb";
    public string OpenAiApiKey { get; set; } = string.Empty;
    public string OpenAiModel { get; set; } = "gpt-5.2";
    public DateTime? MnbSyncFromDate { get; set; }
    public DateTime? MnbSyncToDate { get; set; }
    public List<DashboardTileSetting> DashboardTileSettings { get; set; } = new();
    public bool BetaChannelAcknowledged { get; set; } = false;
    public bool ExcelExportIncludeHeader { get; set; } = true;
    public bool ExcelExportUseHungarianColumnNames { get; set; } = true;
    public int ExcelExportMaxRowsPerSheet { get; set; } = AppSettings.DefaultExcelExportMaxRowsPerSheet;
    public string? LastOpenedCompanyPath { get; set; }
    public string? LastOpenedCompanyName { get; set; }
    public string? LastOpenedCompanyTaxNumber { get; set; }
    public string? LastOpenedCompanyYear { get; set; }
    public DateTime? LastOpenedCompanyDate { get; set; }
    public string UpdateChannel { get; set; } = "stable";
}
