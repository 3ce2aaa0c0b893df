using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvraTia.Shared.Library.UI;

internal static class MarkdownParser
{
    /// <summary>
    /// Matches one alignment cell such as "---", ":--" or "--:". It needs at least one dash, with
    /// colons allowed only at the ends.
    /// </summary>
    private static readonly Regex SeparatorCellRegex = new(
        "^:?-+:?$",
        RegexOptions.Compiled);

    /// <summary>
    /// A single pipe-framed line: at least two characters because the first and last
    /// characters of the trimmed line must both be <c>|</c>. Returns the trimmed cell
    /// strings between the pipes in document order, or <c>null</c> when
    /// <paramref name="line"/> is not a row.
    /// A literal pipe is escaped only as <c>\|</c>; <c>\\</c> is kept as written
    /// and a backslash before any other character is drawn as written.
    /// </summary>
    private static string[] SplitFramedRow(string line)
    {
        // Trimming also drops the '\r' that splitting CRLF text on '\n' leaves at the line end.
        var span = line.AsSpan().Trim();
        if (span.Length < 2 || span[0] != '|' || span[^1] != '|')
        {
            return null;
        }
        var cells = new List<string>();
        var cell = new StringBuilder();
        // Starts after the opening pipe. The closing pipe always flushes the last cell, so "| a |
        // b |" gives ["a", "b"].
        for (var index = 1; index < span.Length; index++)
        {
            if (span[index] == '\\')
            {
                var start = index;
                while (index + 1 < span.Length && span[index + 1] == '\\') index++;
                var slashCount = index - start + 1;
                if (slashCount % 2 == 1 && index + 1 < span.Length && span[index + 1] == '|')
                {
                    // Odd run of slashes before a pipe: the final slash escapes it.
                    if (++index == span.Length - 1)
                    {
                        return null; // `\|` is the closing frame, not content.
                    }
                    cell.Append('\\', slashCount - 1).Append('|');
                }
                else
                {
                    // Even run prints its literal backslashes; a run before any
                    // other character is drawn as itself.
                    cell.Append('\\', slashCount);
                }
            }
            else if (span[index] == '|')
            {
                // Cells are trimmed, so "|  |" gives one empty cell.
                cells.Add(cell.ToString().Trim());
                cell.Clear();
            }
            else
            {
                cell.Append(span[index]);
            }
        }
        return cells.ToArray();
    }

    private static DataTable CreateTable(List<string[]> rows)
    {
        // Row 0 is always the header. Callers pass at least three rows, so rows[1] exists.
        var headers = rows[0];
        var table = new DataTable();

        // Written headers are gathered first so that a generated name never takes a name a later
        // column uses.
        var namedHeaders = headers
            .Where(header => header.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var assignedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < headers.Length; index++)
        {
            var columnName = headers[index];
            // Empty headers and case-insensitive repeats are renamed by 1-based position: ["Name",
            // "name", ""] becomes "Name", "name (2)", "Oszlop 3".
            if (columnName.Length == 0 || !assignedHeaders.Add(columnName))
            {
                var baseName = columnName.Length == 0
                    ? $"Oszlop {index + 1}"
                    : $"{columnName} ({index + 1})";
                columnName = baseName;
                var suffix = 2;
                // Suffixes count up from 2 until the name is neither a written header nor already
                // assigned.
                while (namedHeaders.Contains(columnName) || !assignedHeaders.Add(columnName))
                {
                    columnName = $"{baseName} ({suffix})";
                    suffix++;
                }
            }
            table.Columns.Add(columnName);
        }

        // The second row is skipped as the alignment line only when it has one cell per header and
        // every cell matches. Otherwise it is data.
        var firstBodyRow = rows[1].Length == headers.Length && rows[1].All(cell => SeparatorCellRegex.IsMatch(cell)) ? 2 : 1;
        for (var rowIndex = firstBodyRow; rowIndex < rows.Count; rowIndex++)
        {
            var sourceRow = rows[rowIndex];
            // Each body row is cut or padded with empty strings to the header count.
            var row = new string[headers.Length];
            for (var columnIndex = 0; columnIndex < row.Length; columnIndex++)
            {
                row[columnIndex] = columnIndex < sourceRow.Length
                    ? sourceRow[columnIndex]
                    : string.Empty;
            }
            table.Rows.Add(row);
        }

        return table;
    }

    public static IReadOnlyList<MarkdownContentPart> Parse(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return Array.Empty<MarkdownContentPart>();
        }

        var lines = markdown.Split('\n');
        var parts = new List<MarkdownContentPart>();
        var textStart = 0;
        var isInFence = false;
        for (var index = 0; index < lines.Length;)
        {
            // A line starting with ``` toggles the fence. Lines inside it are never read as rows,
            // and an unclosed fence hides every later line.
            if (lines[index].TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                isInFence = !isInFence;
            }
            if (isInFence)
            {
                index++;
                continue;
            }

            // Consecutive framed lines form one block; a run of fewer than
            // three is just framed text.
            var firstRow = SplitFramedRow(lines[index]);
            if (firstRow is null)
            {
                index++;
                continue;
            }

            var tableStart = index++;
            var rows = new List<string[]> { firstRow };
            while (index < lines.Length)
            {
                var row = SplitFramedRow(lines[index]);
                if (row is null)
                {
                    break;
                }
                rows.Add(row);
                index++;
            }

            // Shorter runs stay in the surrounding text because textStart does not move.
            if (rows.Count >= 3)
            {
                AddTextPart(parts, lines, textStart, tableStart);
                parts.Add(new MarkdownContentPart
                {
                    Type = MarkdownContentPartType.Table,
                    TableData = CreateTable(rows)
                });
                textStart = index;
            }
        }

        // With no table, the input comes back as one untrimmed text part.
        if (parts.Count == 0)
        {
            return [new MarkdownContentPart { Type = MarkdownContentPartType.Text, TextContent = markdown }];
        }

        AddTextPart(parts, lines, textStart, lines.Length);
        return parts;
    }

    private static void AddTextPart(List<MarkdownContentPart> parts, string[] lines, int start, int end)
    {
        // Passages between tables are trimmed, and whitespace-only ones are dropped.
        var richText = string.Join('\n', lines, start, end - start);
        if (string.IsNullOrWhiteSpace(richText))
        {
            return;
        }

        parts.Add(new MarkdownContentPart
        {
            Type = MarkdownContentPartType.Text,
            TextContent = richText.Trim()
        });
    }
}
