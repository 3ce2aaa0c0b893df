using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using NortaLio.Models;

namespace NortaLio.Services;

/// <summary>
/// Reads changelog-index.json and the release documents it names from the Changelog folder shipped
/// beside the program.
/// </summary>
public class ChangelogService
{
    private readonly string _folder;

    public ChangelogService(string? folder = null) =>
        _folder = folder ?? Path.Combine(AppContext.BaseDirectory, "Changelog");

    /// <summary>Newest release first, as the index lists them; a missing index gives no releases.</summary>
    public IEnumerable<ChangelogIndexEntry> LoadIndex() =>
        Read<ChangelogIndexRoot>("changelog-index.json")?.Entries ?? new List<ChangelogIndexEntry>();

    /// <summary>Null when the release file is missing.</summary>
    public ChangelogDocument? LoadDocument(string file) => Read<ChangelogDocument>(file);

    private T? Read<T>(string file) where T : class
    {
        var path = Path.Combine(_folder, file);
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null;
    }
}

public sealed class ChangelogDocument
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }
    [JsonPropertyName("entries")]
    public List<ChangelogEntry> Entries { get; set; } = new();
}
