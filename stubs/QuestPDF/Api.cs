// Stand-in for QuestPDF, used because the NuGet registry here does not serve QuestPDF: settings, helpers, infrastructure.
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>
        /// The license is stored but never read in this stub, whereas QuestPDF refuses to generate
        /// a document until a license is set.
        /// </summary>
        public static LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public interface IContainer { }

    public enum LicenseType { Community }

    public enum Unit { Point }

    public class TextStyle
    {
        internal float? Size;
        internal string? Family, Color;
        internal int? Weight;

        /// <summary>
        /// These setters change this style and return it, whereas QuestPDF's TextStyle is immutable
        /// and each call gives a new style.
        /// </summary>
        public TextStyle FontSize(float size) { Size = size; return this; }
        public TextStyle FontFamily(string family) { Family = family; return this; }
        public TextStyle FontColor(string color) { Color = color; return this; }
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Height, Width);
    }

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.28f, 841.89f), A3 = new(841.89f, 1190.55f);
    }

    public static class Colors
    {
        public const string Black = "#000000", White = "#FFFFFF";

        public static class Grey
        {
            public const string Lighten4 = "#F5F5F5", Lighten3 = "#EEEEEE", Lighten2 = "#E0E0E0", Lighten1 = "#BDBDBD",
                Medium = "#9E9E9E", Darken1 = "#757575", Darken2 = "#616161", Darken3 = "#424242";
        }

        public static class Blue
        {
            public const string Lighten5 = "#E3F2FD", Lighten4 = "#BBDEFB", Medium = "#2196F3", Darken2 = "#1976D2";
        }

        public static class Green
        {
            public const string Lighten4 = "#C8E6C9", Medium = "#4CAF50", Darken2 = "#388E3C";
        }

        public static class Orange
        {
            public const string Lighten4 = "#FFE0B2", Darken2 = "#F57C00", Darken3 = "#EF6C00";
        }

        public static class Red
        {
            public const string Lighten4 = "#FFCDD2";
        }
    }
}

namespace QuestPDF.Elements.Table
{
    public interface ITableCell : IContainer
    {
        ITableCell ColumnSpan(uint columns);
    }

    public class TableColumnsDescriptor
    {
        readonly List<(bool Relative, float Size)> cols;
        internal TableColumnsDescriptor(List<(bool, float)> cols) => this.cols = cols;

        public void RelativeColumn(float size = 1) => cols.Add((true, size));
        public void ConstantColumn(float size) => cols.Add((false, size));
    }

    public class TableHeaderDescriptor
    {
        readonly List<Box> cells;
        internal TableHeaderDescriptor(List<Box> cells) => this.cells = cells;

        public ITableCell Cell() { var b = new Box(); cells.Add(b); return b; }
    }
}
