using System.IO;
using System.Text.Json;
using NortaLio.Models;

namespace NortaLio.Services;

/// <summary>
/// A company's AI conversations, a JSON file each, in the "&lt;company file&gt;.ai\chats" folder
/// beside the company file.
/// </summary>
public static class AiChatStorageService
{
    public static string? NormalizeCompanyPath(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim());

    /// <summary>The folder of a company's AI files (conversations, sharing policy, disclosure log).</summary>
    internal static string CompanyFolder(string? companyPath)
        => (NormalizeCompanyPath(companyPath) ?? throw new IOException("Nincs megnyitott cég.")) + ".ai";

    private static string ChatFolder(string? companyPath) => Path.Combine(CompanyFolder(companyPath), "chats");

    private static string ChatFile(string? companyPath, Guid id) => Path.Combine(ChatFolder(companyPath), id + ".json");

    /// <summary>Files that are not valid JSON are skipped; a file or folder that cannot be read throws IOException.</summary>
    public static List<AiChatConversationSummary> GetConversationSummaries(string? companyPath)
    {
        var folder = ChatFolder(companyPath);
        if (!Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, "*.json").Select(Read).OfType<AiChatConversation>()
            .Select(c => new AiChatConversationSummary
            {
                ConversationId = c.ConversationId,
                CustomTitle = c.CustomTitle,
                PreviewText = c.PreviewText,
                LastModifiedAt = c.LastModifiedAt
            }).ToList();
    }

    /// <summary>Null when the conversation is missing or cannot be read.</summary>
    public static AiChatConversation? LoadConversation(string? companyPath, Guid conversationId)
    {
        try { return Read(ChatFile(companyPath, conversationId)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Written to a temporary file first, so a failed write leaves the stored copy intact.</summary>
    public static void SaveConversation(string? companyPath, AiChatConversation conversation)
    {
        var file = ChatFile(companyPath, conversation.ConversationId);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        conversation.LastModifiedAt = DateTime.Now;
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(conversation));
        File.Move(file + ".tmp", file, true);
    }

    public static void DeleteConversation(string? companyPath, Guid conversationId)
    {
        var file = ChatFile(companyPath, conversationId);
        if (File.Exists(file)) File.Delete(file);
    }

    private static AiChatConversation? Read(string file)
    {
        if (!File.Exists(file)) return null;
        try { return JsonSerializer.Deserialize<AiChatConversation>(File.ReadAllText(file)); }
        catch (JsonException) { return null; }
    }
}
