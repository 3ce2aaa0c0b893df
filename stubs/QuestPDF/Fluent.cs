// Stand-in for QuestPDF, used because the NuGet registry here does not serve QuestPDF: the fluent API that records the element tree.
using System.Text.RegularExpressions;
using QuestPDF.Drawing;
using QuestPDF.Elements.Table;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public class Document
{
    readonly DocumentDescriptor d = new();
    Document() { }

    public static Document Create(Action<DocumentDescriptor> build)
    {
        var doc = new Document();
        build(doc.d);
        return doc;
    }

    public void GeneratePdf(string filePath) => PdfWriter.Write(d.Pages, filePath);
}

public class DocumentDescriptor
{
    internal readonly List<PageDescriptor> Pages = new();
    internal DocumentDescriptor() { }

    public void Page(Action<PageDescriptor> build) { var p = new PageDescriptor(); build(p); Pages.Add(p); }
}

public class PageDescriptor
{
    internal PageSize Sz = PageSizes.A4;
    internal float M;
    internal TextStyle Style = new();
    internal Box? HeaderBox, ContentBox, FooterBox, BackgroundBox;
    internal PageDescriptor() { }

    public void Size(PageSize size) => Sz = size;
    /// <summary>
    /// The unit is ignored and the value is always taken as points, whereas QuestPDF converts
    /// millimetres, centimetres, inches and its other units.
    /// </summary>
    public void Margin(float value, Unit unit = Unit.Point) => M = value;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(new TextStyle());
    public IContainer Header() => HeaderBox = new Box();
    public IContainer Content() => ContentBox = new Box();
    public IContainer Footer() => FooterBox = new Box();
    public IContainer Background() => BackgroundBox = new Box();
}

public class ColumnDescriptor : Element
{
    internal readonly List<Box> Items = new();
    internal ColumnDescriptor() { }

    public IContainer Item() { var b = new Box(); Items.Add(b); return b; }

    internal override float H(float w) => Items.Sum(i => i.H(w));
    internal override float W(float w) => Items.Select(i => i.W(w)).DefaultIfEmpty(0).Max();
    internal override void Draw(float x, float y, float w, float h)
    {
        foreach (var i in Items) { var ih = i.H(w); i.Draw(x, y, w, ih); y += ih; }
    }
}

public class RowDescriptor : Element
{
    readonly List<(int Kind, float Size, Box Box)> items = new();
    internal RowDescriptor() { }

    IContainer Add(int kind, float size) { var b = new Box(); items.Add((kind, size, b)); return b; }
    public IContainer RelativeItem(float size = 1) => Add(0, size);
    public IContainer ConstantItem(float size) => Add(1, size);
    public IContainer AutoItem() => Add(2, 0);

    float[] Widths(float w)
    {
        var ws = items.Select(i => i.Kind == 1 ? i.Size : i.Kind == 2 ? i.Box.W(w) : 0).ToArray();
        float rest = Math.Max(0, w - ws.Sum()), rel = items.Where(i => i.Kind == 0).Sum(i => i.Size);
        for (int i = 0; i < ws.Length; i++)
            if (items[i].Kind == 0) ws[i] = rel > 0 ? rest * items[i].Size / rel : 0;
        return ws;
    }

    internal override float H(float w) { var ws = Widths(w); return items.Select((i, n) => i.Box.H(ws[n])).DefaultIfEmpty(0).Max(); }
    internal override void Draw(float x, float y, float w, float h)
    {
        var ws = Widths(w);
        for (int i = 0; i < ws.Length; i++) { items[i].Box.Draw(x, y, ws[i], h); x += ws[i]; }
    }
}

public class TableDescriptor : Element
{
    readonly List<(bool Relative, float Size)> cols = new();
    readonly List<Box> headCells = new(), cells = new();
    List<TableRow>? rows;
    internal TableDescriptor() { }

    public void ColumnsDefinition(Action<TableColumnsDescriptor> build) => build(new TableColumnsDescriptor(cols));
    public void Header(Action<TableHeaderDescriptor> build) => build(new TableHeaderDescriptor(headCells));
    public ITableCell Cell() { var b = new Box(); cells.Add(b); return b; }

    // Cells fill the rows left to right; a row ends when the next cell's span does not fit.
    internal List<TableRow> Rows()
    {
        if (rows != null) return rows;
        var head = Split(headCells, null);
        return rows = head.Concat(Split(cells, head)).ToList();
    }

    List<TableRow> Split(List<Box> list, List<TableRow>? head)
    {
        int n = Math.Max(1, cols.Count), c = 0;
        var res = new List<TableRow>();
        foreach (var b in list)
        {
            int s = (int)Math.Clamp(b.Span, 1, n);
            if (res.Count == 0 || c + s > n) { res.Add(new TableRow(this, head)); c = 0; }
            res[^1].Cells.Add((b, c, s));
            c += s;
        }
        return res;
    }

    internal float[] Xs(float w)
    {
        float fix = cols.Where(c => !c.Relative).Sum(c => c.Size), rel = cols.Where(c => c.Relative).Sum(c => c.Size);
        var xs = new float[Math.Max(1, cols.Count) + 1];
        for (int i = 0; i < xs.Length - 1; i++)
            xs[i + 1] = xs[i] + (cols.Count == 0 ? w : !cols[i].Relative ? cols[i].Size : rel > 0 ? Math.Max(0, w - fix) * cols[i].Size / rel : 0);
        return xs;
    }

    internal override float H(float w) => Rows().Sum(r => r.H(w));
    internal override void Draw(float x, float y, float w, float h)
    {
        foreach (var r in Rows()) { var rh = r.H(w); r.Draw(x, y, w, rh); y += rh; }
    }
}

public class TextDescriptor : Element
{
    readonly List<TextSpanDescriptor> spans = new();
    TextStyle? style;
    internal int Align;
    internal TextDescriptor() { }

    TextSpanDescriptor Add(string? text, int kind) { var s = new TextSpanDescriptor(this, text ?? "", kind); spans.Add(s); return s; }
    public TextSpanDescriptor Span(string? text) => Add(text, 0);
    public TextSpanDescriptor CurrentPageNumber() => Add("", 1);
    public TextSpanDescriptor TotalPages() => Add("", 2);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => this.style = style(new TextStyle());

    sealed class Line { public List<(string Text, SKPaint Paint, float X)> Runs = new(); public float W, H, A; }

    // Spans follow each other on one line, wrapped at word boundaries to the width.
    List<Line> Lay(float w)
    {
        var lines = new List<Line> { new() };
        foreach (var s in spans)
        {
            var p = Ctx.Paint(s.Style, style);
            var text = s.Kind == 1 ? Ctx.Page.ToString() : s.Kind == 2 ? Ctx.Pages.ToString() : s.Text;
            var parts = text.Replace("\r", "").Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) lines.Add(new());
                foreach (var word in Regex.Split(parts[i], "(?<= )"))
                {
                    var l = lines[^1];
                    float ww = p.MeasureText(word);
                    if (l.W + ww > w && l.Runs.Count > 0) lines.Add(l = new());
                    l.Runs.Add((word, p, l.W));
                    l.W += ww;
                    l.H = Math.Max(l.H, p.FontSpacing);
                    l.A = Math.Max(l.A, -p.FontMetrics.Ascent);
                }
            }
        }
        return lines;
    }

    internal override float H(float w) => Lay(w).Sum(l => l.H);
    internal override float W(float w) => Math.Min(w, Lay(w).Max(l => l.W));
    internal override void Draw(float x, float y, float w, float h)
    {
        foreach (var l in Lay(w))
        {
            float dx = Align == 1 ? (w - l.W) / 2 : 0;
            foreach (var r in l.Runs) Ctx.Canvas!.DrawText(r.Text, x + dx + r.X, y + l.A, r.Paint);
            y += l.H;
        }
    }
}

public class TextSpanDescriptor
{
    readonly TextDescriptor owner;
    internal readonly string Text;
    internal readonly int Kind;
    internal readonly TextStyle Style = new();
    internal TextSpanDescriptor(TextDescriptor owner, string text, int kind) { this.owner = owner; Text = text; Kind = kind; }

    public TextSpanDescriptor FontSize(float size) { Style.FontSize(size); return this; }
    public TextSpanDescriptor FontColor(string color) { Style.FontColor(color); return this; }
    public TextSpanDescriptor Bold() { Style.Weight = 700; return this; }
    public TextSpanDescriptor SemiBold() { Style.Weight = 600; return this; }
    /// <summary>
    /// Alignment is stored on the owning text block, so this centres every line of that text, not
    /// just the span. In QuestPDF, AlignCenter is called on the text descriptor.
    /// </summary>
    public TextSpanDescriptor AlignCenter() { owner.Align = 1; return this; }
}

public class ImageDescriptor : Element
{
    readonly SKImage? img;
    /// <summary>
    /// Empty data, or data SkiaSharp cannot decode, leaves no image, which has zero height and
    /// draws nothing. QuestPDF throws on an image it cannot decode.
    /// </summary>
    internal ImageDescriptor(byte[] data) { if (data.Length > 0) img = SKImage.FromEncodedData(data); }

    /// <summary>
    /// FitArea has no effect in this stub: the height always follows the width, as in QuestPDF's
    /// FitWidth mode, and the image is then scaled down to fit inside the drawn area.
    /// </summary>
    public ImageDescriptor FitArea() => this;

    internal override float H(float w) => img == null ? 0 : w * img.Height / img.Width;
    internal override void Draw(float x, float y, float w, float h)
    {
        if (img == null) return;
        float s = Math.Min(w / img.Width, h / img.Height), dw = img.Width * s, dh = img.Height * s;
        Ctx.Canvas!.DrawImage(img, SKRect.Create(x + (w - dw) / 2, y + (h - dh) / 2, dw, dh));
    }
}

public class LineDescriptor : Element
{
    readonly float size;
    string color = Colors.Black;
    internal LineDescriptor(float size) => this.size = size;

    public LineDescriptor LineColor(string color) { this.color = color; return this; }

    internal override float H(float w) => size;
    internal override void Draw(float x, float y, float w, float h)
    {
        using var p = Ctx.Stroke(color, size);
        Ctx.Canvas!.DrawLine(x, y + size / 2, x + w, y + size / 2, p);
    }
}

public static class ContainerExtensions
{
    // Every style call wraps the content in a new box, so the calls nest in the order written.
    static IContainer Wrap(IContainer c, Action<Box> set) { var b = new Box(); set(b); return Put(c, b); }
    static T Put<T>(IContainer c, T e) where T : Element { ((Box)c).Child = e; return e; }

    public static IContainer AlignLeft(this IContainer c) => Wrap(c, b => b.HA = 0);
    public static IContainer AlignCenter(this IContainer c) => Wrap(c, b => b.HA = 1);
    public static IContainer AlignRight(this IContainer c) => Wrap(c, b => b.HA = 2);
    public static IContainer AlignMiddle(this IContainer c) => Wrap(c, b => b.Mid = true);
    public static IContainer Padding(this IContainer c, float v) => Wrap(c, b => b.PL = b.PT = b.PR = b.PB = v);
    public static IContainer PaddingTop(this IContainer c, float v) => Wrap(c, b => b.PT = v);
    public static IContainer PaddingBottom(this IContainer c, float v) => Wrap(c, b => b.PB = v);
    public static IContainer PaddingLeft(this IContainer c, float v) => Wrap(c, b => b.PL = v);
    public static IContainer PaddingRight(this IContainer c, float v) => Wrap(c, b => b.PR = v);
    public static IContainer PaddingVertical(this IContainer c, float v) => Wrap(c, b => b.PT = b.PB = v);
    public static IContainer PaddingHorizontal(this IContainer c, float v) => Wrap(c, b => b.PL = b.PR = v);
    public static IContainer Border(this IContainer c, float v) => Wrap(c, b => b.BL = b.BT = b.BR = b.BB = v);
    public static IContainer BorderTop(this IContainer c, float v) => Wrap(c, b => b.BT = v);
    public static IContainer BorderBottom(this IContainer c, float v) => Wrap(c, b => b.BB = v);
    public static IContainer BorderColor(this IContainer c, string color) { ((Box)c).BC = color; return c; }
    public static IContainer Background(this IContainer c, string color) => Wrap(c, b => b.Bg = color);
    public static IContainer Height(this IContainer c, float v) => Wrap(c, b => b.Hgt = v);
    public static IContainer MaxHeight(this IContainer c, float v) => Wrap(c, b => b.MaxH = v);
    public static IContainer AspectRatio(this IContainer c, float ratio) => Wrap(c, b => b.Ratio = ratio);
    public static IContainer Rotate(this IContainer c, float degrees) => Wrap(c, b => b.Rot = degrees);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> style) => style(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> build) => build(Put(c, new ColumnDescriptor()));
    public static void Row(this IContainer c, Action<RowDescriptor> build) => build(Put(c, new RowDescriptor()));
    public static void Table(this IContainer c, Action<TableDescriptor> build) => build(Put(c, new TableDescriptor()));
    public static void Text(this IContainer c, Action<TextDescriptor> build) => build(Put(c, new TextDescriptor()));
    public static TextSpanDescriptor Text(this IContainer c, string? text) => Put(c, new TextDescriptor()).Span(text);
    public static ImageDescriptor Image(this IContainer c, byte[] data) => Put(c, new ImageDescriptor(data));
    public static LineDescriptor LineHorizontal(this IContainer c, float size) => Put(c, new LineDescriptor(size));
}
