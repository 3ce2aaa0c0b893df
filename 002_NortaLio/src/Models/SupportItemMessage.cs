/*
 * A support message with author, text, attachments, and a creation time kept as a string.
 */
using System.Collections.Generic;

namespace NortaLio.Models;

public class SupportItemMessage
{
    public string CreatedAt { get; set; }
    public string Author { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public List<SupportItemAttachment> Attachments { get; set; } = new();
}

public class SupportItemAttachment
{
    public int Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    /// <summary>
    /// Sizes below 1024 show in bytes; 1536 shows as 1.5 KB and 1048576 as 1.0 MB, using the
    /// current culture.
    /// </summary>
    public string SizeText => SizeBytes switch
    {
        < 1024 => $"{SizeBytes} B",
        < 1024 * 1024 => $"{SizeBytes / 1024.0:N1} KB",
        _ => $"{SizeBytes / 1024.0 / 1024.0:N1} MB"
    };
}
