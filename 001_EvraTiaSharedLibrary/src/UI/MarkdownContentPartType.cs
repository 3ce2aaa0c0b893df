/*
 * Distinguishes Markdown content parts holding plain text from those holding a table.
 */
namespace EvraTia.Shared.Library.UI;

public enum MarkdownContentPartType
{
    Text,
    Table
}
