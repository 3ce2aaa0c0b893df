/*
 * State of one AI chat conversation: the company it belongs to, a system prompt, two separate
 * message lists, token usage, an optional data-sharing limit and timestamps, with SchemaVersion
 * starting at 1. AiChatConversationSummary is a lighter row holding only the id, title, preview
 * and modification details, and it derives the text shown for them.
 */
using System;
using System.Collections.Generic;
using EvraTia.Shared.Library.Services;

namespace NortaLio.Models;

public class AiChatConversation
{
    public int SchemaVersion { get; set; } = 1;

    public Guid ConversationId { get; set; }

    public string CompanyFilePath { get; set; }

    public string CompanyName { get; set; }

    public string CompanyYear { get; set; }

    public string CompanyKey { get; set; } = string.Empty;

    public string? CustomTitle { get; set; }

    public string PreviewText { get; set; } = string.Empty;

    public string SystemPrompt { get; set; } = string.Empty;

    public List<ChatMessage> Messages { get; set; } = new();

    public List<RenbeToChatMessage> ChatHistory { get; set; } = new();

    public int SessionTotalTokens { get; set; }

    public string UsageModel { get; set; } = string.Empty;

    /// <summary>
    /// When this is passed to AiDataSharingPolicy.GetEffectiveMode, null means the chat sets no
    /// limit of its own and the company mode applies unchanged.
    /// </summary>
    public AiDataSharingMode? DataSharingLimit { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime LastModifiedAt { get; set; }
}

public class AiChatConversationSummary
{
    public Guid ConversationId { get; set; }

    public string? CustomTitle { get; set; }

    public string PreviewText { get; set; } = string.Empty;

    public DateTime LastModifiedAt { get; set; }

    public string? ActivityText { get; set; }

    /// <summary>
    /// Falls back from a non-blank custom title to a non-blank preview text, and then to a fixed
    /// Hungarian default label.
    /// </summary>
    public string DisplayTitle
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(CustomTitle))
                return CustomTitle;

            if (!string.IsNullOrWhiteSpace(PreviewText))
                return PreviewText;

            return "Új beszélgetés";
        }
    }

    /// <summary>
    /// An unset (default) timestamp gives an empty string rather than a formatted year-one date.
    /// </summary>
    public string LastModifiedText =>
        LastModifiedAt == default ? string.Empty : LastModifiedAt.ToString("yyyy.MM.dd. HH:mm");

    /// <summary>
    /// Any non-null ActivityText wins, even an empty one; otherwise the prefixed date appears only
    /// when a timestamp exists.
    /// </summary>
    public string LastModifiedDisplayText =>
        ActivityText ?? (string.IsNullOrWhiteSpace(LastModifiedText)
            ? string.Empty
            : $"Utoljára módosítva: {LastModifiedText}");
}
