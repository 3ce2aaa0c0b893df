/*
 * Names one source workbook, the sheets chosen from it and the target workbooks, with both lists
 * starting empty rather than null.
 */
using System.Collections.Generic;

namespace NortaLio.Models
{
    public class ExcelSheetCopierConfig
    {
        public string SourceFilePath { get; set; } = string.Empty;
        public List<string> SelectedSheets { get; set; } = new();
        public List<string> TargetFilePaths { get; set; } = new();
    }
}
