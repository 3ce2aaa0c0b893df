/*
 * Turns chat Markdown into an HTML fragment for export, with raw HTML disabled, pipe tables
 * supported and single line breaks kept as breaks. Links and autolinks are written as plain text,
 * so the output holds no anchor elements.
 */
using System.IO;

using Markdig;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax.Inlines;

namespace NortaLio.Helpers;

internal static class ChatExportMarkdown
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .DisableHtml()
        .UsePipeTables()
        .UseSoftlineBreakAsHardlineBreak()
        .Build();

    internal static string Render(string markdown)
    {
        // Null, empty or whitespace-only input returns an empty string without parsing.
        if (string.IsNullOrWhiteSpace(markdown))
            return string.Empty;

        using var writer = new StringWriter();
        var renderer = new HtmlRenderer(writer);
        Pipeline.Setup(renderer);
        renderer.ObjectRenderers.Replace<LinkInlineRenderer>(new LinkLabelRenderer());
        renderer.ObjectRenderers.Replace<AutolinkInlineRenderer>(new AutolinkTextRenderer());
        renderer.Render(Markdown.Parse(markdown, Pipeline));
        return writer.ToString();
    }

    private sealed class LinkLabelRenderer : HtmlObjectRenderer<LinkInline>
    {
        protected override void Write(HtmlRenderer renderer, LinkInline link) =>
            renderer.WriteChildren(link);
    }

    private sealed class AutolinkTextRenderer : HtmlObjectRenderer<AutolinkInline>
    {
        protected override void Write(HtmlRenderer renderer, AutolinkInline link) =>
            renderer.WriteEscape(link.Url);
    }
}
