/*
 * Describes a local file attached to a support item and formats its byte size for display.
 */
namespace NortaLio.Models;

public class SupportLocalAttachment
{
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    /// <summary>
    /// Steps of 1024 choose the unit: 1536 bytes shows as 1.5 KB and 3145728 bytes as 3.0 MB.
    /// </summary>
    public string SizeText => SizeBytes < 1024 ? $"{SizeBytes} B" : SizeBytes < 1048576 ? $"{SizeBytes / 1024.0:N1} KB" : $"{SizeBytes / 1048576.0:N1} MB";
}
