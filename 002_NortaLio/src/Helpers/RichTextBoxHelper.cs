/*
 * Lets a view bind a FlowDocument into a RichTextBox through the attached Document property. Each
 * change of the property replaces the box's whole Document.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace NortaLio.Helpers;

/// <summary>
/// Attached property that wires a <see cref="FlowDocument"/> to a <see cref="RichTextBox"/>.
/// </summary>
public static class RichTextBoxHelper
{
    public static readonly DependencyProperty DocumentProperty =
        DependencyProperty.RegisterAttached(
            "Document",
            typeof(FlowDocument),
            typeof(RichTextBoxHelper),
            new FrameworkPropertyMetadata(null, OnDocumentChanged));

    public static void SetDocument(DependencyObject obj, FlowDocument value) =>
        obj.SetValue(DocumentProperty, value);

    public static FlowDocument? GetDocument(DependencyObject obj) =>
        (FlowDocument?)obj.GetValue(DocumentProperty);

    private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Other element types are ignored. A null value installs a fresh empty FlowDocument, so
        // clearing the binding empties the box.
        if (d is RichTextBox rtb)
            rtb.Document = e.NewValue as FlowDocument ?? new FlowDocument();
    }
}
