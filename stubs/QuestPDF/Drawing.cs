// Stand-in for QuestPDF, used because the NuGet registry here does not serve QuestPDF: a simple top-to-bottom PDF writer on SkiaSharp.
using QuestPDF.Elements.Table;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

public abstract class Element
{
    internal Element() { }
    internal abstract float H(float w);
    internal virtual float W(float w) => w;
    internal abstract void Draw(float x, float y, float w, float h);
}

internal sealed class Box : Element, ITableCell
{
    internal Element? Child;
    internal float PL, PT, PR, PB, BL, BT, BR, BB, Rot;
    internal float? Hgt, MaxH, Ratio;
    internal string BC = Colors.Black;
    internal string? Bg;
    internal int HA = -1;
    internal bool Mid;
    internal uint Span = 1;

    public ITableCell ColumnSpan(uint columns) { Span = columns; return this; }

    internal bool Plain => Bg == null && BL + BT + BR + BB == 0 && Hgt == null && MaxH == null && Ratio == null && Rot == 0 && HA < 0 && !Mid;

    internal override float H(float w)
    {
        float h = Ratio is float r ? w / r : Hgt ?? (Child?.H(w - PL - PR) ?? 0) + PT + PB;
        return MaxH is float m ? Math.Min(h, m) : h;
    }

    internal override float W(float w) => Ratio != null || Hgt != null ? w : (Child?.W(w - PL - PR) ?? 0) + PL + PR;

    internal override void Draw(float x, float y, float w, float h)
    {
        var cv = Ctx.Canvas!;
        if (Bg != null) { using var p = new SKPaint { Color = SKColor.Parse(Bg) }; cv.DrawRect(x, y, w, h, p); }
        void Edge(float s, float x0, float y0, float x1, float y1) { if (s > 0) { using var p = Ctx.Stroke(BC, s); cv.DrawLine(x0, y0, x1, y1, p); } }
        Edge(BT, x, y, x + w, y); Edge(BB, x, y + h, x + w, y + h); Edge(BL, x, y, x, y + h); Edge(BR, x + w, y, x + w, y + h);
        if (Child == null) return;
        float cx = x + PL, cy = y + PT, cw = w - PL - PR, ch = h - PT - PB;
        if (HA > 0) { var nw = Child.W(cw); cx += HA == 1 ? (cw - nw) / 2 : cw - nw; cw = nw; }
        if (Mid) { var nh = Child.H(cw); cy += (ch - nh) / 2; ch = nh; }
        if (Rot != 0) { cv.Save(); cv.RotateDegrees(Rot, cx + cw / 2, cy + ch / 2); }
        Child.Draw(cx, cy, cw, ch);
        if (Rot != 0) cv.Restore();
    }
}

internal sealed class Gap(float size) : Element
{
    internal override float H(float w) => size;
    internal override void Draw(float x, float y, float w, float h) { }
}

internal sealed class TableRow(TableDescriptor table, List<TableRow>? head) : Element
{
    internal readonly List<TableRow>? Head = head;
    internal readonly List<(Box Box, int Col, int Span)> Cells = new();

    internal override float H(float w)
    {
        var xs = table.Xs(w);
        return Cells.Select(c => c.Box.H(xs[c.Col + c.Span] - xs[c.Col])).DefaultIfEmpty(0).Max();
    }

    internal override void Draw(float x, float y, float w, float h)
    {
        var xs = table.Xs(w);
        foreach (var c in Cells) c.Box.Draw(x + xs[c.Col], y, xs[c.Col + c.Span] - xs[c.Col], h);
    }
}

internal static class Ctx
{
    [ThreadStatic] internal static SKCanvas? Canvas;
    [ThreadStatic] internal static int Page, Pages;
    [ThreadStatic] internal static TextStyle? Def;
    [ThreadStatic] static Dictionary<string, SKPaint>? paints;

    internal static SKPaint Paint(TextStyle s, TextStyle? block)
    {
        var d = Def ?? new TextStyle();
        string fam = s.Family ?? block?.Family ?? d.Family ?? "Arial", col = s.Color ?? block?.Color ?? d.Color ?? Colors.Black;
        float size = s.Size ?? block?.Size ?? d.Size ?? 12;
        int wt = s.Weight ?? block?.Weight ?? d.Weight ?? 400;
        var key = $"{fam}|{wt}|{size}|{col}";
        paints ??= new();
        if (!paints.TryGetValue(key, out var p))
            paints[key] = p = new SKPaint
            {
                Typeface = SKTypeface.FromFamilyName(fam, (SKFontStyleWeight)wt, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright),
                TextSize = size, Color = SKColor.Parse(col), IsAntialias = true
            };
        return p;
    }

    internal static SKPaint Stroke(string color, float width) =>
        new() { Color = SKColor.Parse(color), StrokeWidth = width, Style = SKPaintStyle.Stroke, IsAntialias = true };
}

internal static class PdfWriter
{
    // Breakable content (plain padding boxes, columns, table rows) is flattened into blocks placed top to bottom.
    static void Flat(Element e, float x, float w, List<(Element E, float X, float W)> o)
    {
        switch (e)
        {
            case Box { Plain: true } b:
                if (b.PT > 0) o.Add((new Gap(b.PT), x, w));
                if (b.Child != null) Flat(b.Child, x + b.PL, w - b.PL - b.PR, o);
                if (b.PB > 0) o.Add((new Gap(b.PB), x, w));
                break;
            case ColumnDescriptor c: foreach (var i in c.Items) Flat(i, x, w, o); break;
            case TableDescriptor t: foreach (var r in t.Rows()) o.Add((r, x, w)); break;
            default: o.Add((e, x, w)); break;
        }
    }

    internal static void Write(List<PageDescriptor> sets, string path)
    {
        var pages = new List<(PageDescriptor P, List<(Element E, float X, float Y, float W, float H)> Items)>();
        foreach (var p in sets)
        {
            Ctx.Def = p.Style;
            float w = p.Sz.Width - 2 * p.M, top = p.M + (p.HeaderBox?.H(w) ?? 0);
            float bottom = p.Sz.Height - p.M - (p.FooterBox?.H(w) ?? 0), y = top;
            var blocks = new List<(Element E, float X, float W)>();
            if (p.ContentBox != null) Flat(p.ContentBox, p.M, w, blocks);
            var cur = new List<(Element, float, float, float, float)>();
            foreach (var (e, x, bw) in blocks)
            {
                float h = e.H(bw);
                // Blocks move to the next page whole, so a text or image is never split across
                // pages, whereas QuestPDF splits text. A block taller than the space on an empty
                // page is still placed and runs past the bottom, whereas QuestPDF throws a layout
                // exception.
                if (y + h > bottom && cur.Count > 0)
                {
                    pages.Add((p, cur));
                    cur = new();
                    y = top;
                    if (e is TableRow { Head: { } head })
                        foreach (var r in head) { var rh = r.H(bw); cur.Add((r, x, y, bw, rh)); y += rh; }
                }
                cur.Add((e, x, y, bw, h));
                y += h;
            }
            pages.Add((p, cur));
        }

        using var doc = SKDocument.CreatePdf(path) ?? throw new IOException("Cannot create PDF: " + path);
        Ctx.Pages = pages.Count;
        for (int i = 0; i < pages.Count; i++)
        {
            var (p, items) = pages[i];
            Ctx.Def = p.Style;
            Ctx.Page = i + 1;
            Ctx.Canvas = doc.BeginPage(p.Sz.Width, p.Sz.Height);
            float w = p.Sz.Width - 2 * p.M;
            p.BackgroundBox?.Draw(0, 0, p.Sz.Width, p.Sz.Height);
            p.HeaderBox?.Draw(p.M, p.M, w, p.HeaderBox.H(w));
            foreach (var (e, x, y, bw, h) in items) e.Draw(x, y, bw, h);
            if (p.FooterBox is { } f) { var fh = f.H(w); f.Draw(p.M, p.Sz.Height - p.M - fh, w, fh); }
            doc.EndPage();
        }
        doc.Close();
        Ctx.Canvas = null;
    }
}
