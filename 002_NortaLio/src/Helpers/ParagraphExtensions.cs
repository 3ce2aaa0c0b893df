using DocumentFormat.OpenXml.Wordprocessing;

namespace NortaLio.Helpers
{
    public static class ParagraphExtensions
    {
        /// <summary>
        /// Returns the paragraph's properties, adding them as its first child when it has none.
        /// </summary>
        public static ParagraphProperties GetOrCreateParagraphProperties(this Paragraph paragraph)
        {
            return paragraph.ParagraphProperties ??= new ParagraphProperties();
        }
    }
}
