using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using NortaLio.Models;

namespace NortaLio.Services;

/// <summary>
/// A company's AI data-sharing policy and the append-only log of what was sent to the model, in the
/// company's AI folder (see AiChatStorageService.CompanyFolder).
/// </summary>
public static class AiDataSharingSettings
{
    // Modes are stored by name, so a stored policy keeps its meaning whatever the enum order.
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    private static string PolicyFile(string? companyPath) => Path.Combine(AiChatStorageService.CompanyFolder(companyPath), "sharing.json");

    private static string LogFile(string? companyPath) => Path.Combine(AiChatStorageService.CompanyFolder(companyPath), "disclosures.jsonl");

    /// <summary>
    /// No company, no file or an unreadable file gives the default policy, which shares the least.
    /// </summary>
    public static AiDataSharingPolicy Load(string? companyPath)
    {
        try
        {
            var file = PolicyFile(companyPath);
            return File.Exists(file)
                ? (JsonSerializer.Deserialize<AiDataSharingPolicy>(File.ReadAllText(file), Options) ?? new()).Normalize()
                : new AiDataSharingPolicy();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AiDataSharingPolicy();
        }
    }

    public static void Save(string? companyPath, AiDataSharingPolicy policy)
    {
        var file = PolicyFile(companyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(policy.Normalize(), Options));
    }

    internal static void RecordDisclosure(string? companyPath, Guid conversationId, AiOutboundExtract extract)
    {
        var file = LogFile(companyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var disclosure = new AiDataDisclosure(DateTimeOffset.Now, conversationId, extract.IsAutomatic, extract.Fields, extract.RowCount);
        File.AppendAllText(file, JsonSerializer.Serialize(disclosure) + "\n");
    }

    /// <summary>Oldest first; a line that cannot be read (e.g. a cut-off last write) is skipped.</summary>
    public static IReadOnlyList<AiDataDisclosure> ReadDisclosures(string? companyPath)
    {
        var file = LogFile(companyPath);
        return File.Exists(file) ? File.ReadLines(file).Select(Parse).OfType<AiDataDisclosure>().ToList() : [];
    }

    private static AiDataDisclosure? Parse(string line)
    {
        try { return JsonSerializer.Deserialize<AiDataDisclosure>(line); }
        catch (JsonException) { return null; }
    }
}
