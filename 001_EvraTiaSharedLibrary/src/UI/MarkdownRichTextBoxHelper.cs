/*
 * Lets XAML bind a FlowDocument to a RichTextBox through the attached Document property, whose
 * change callback copies each new value into the box's own Document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace EvraTia.Shared.Library.UI;

public static class MarkdownRichTextBoxHelper
{
    public static readonly DependencyProperty DocumentProperty =
        DependencyProperty.RegisterAttached(
            "Document",
            typeof(FlowDocument),
            typeof(MarkdownRichTextBoxHelper),
            new FrameworkPropertyMetadata(null, OnDocumentChanged));

    public static void SetDocument(DependencyObject obj, FlowDocument value) =>
        obj.SetValue(DocumentProperty, value);

    public static FlowDocument GetDocument(DependencyObject obj) =>
        (FlowDocument)obj.GetValue(DocumentProperty);

    private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Targets that are not a RichTextBox are silently ignored.
        if (d is RichTextBox rtb)
        {
            // A null value yields an empty document, so clearing the binding blanks the box.
            rtb.Document = e.NewValue as FlowDocument ?? new FlowDocument();
        }
    }
}
