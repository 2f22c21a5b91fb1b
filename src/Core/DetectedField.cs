/*
 * Plain mutable record for one field on a page; its strings start empty, never null.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Norsavio.Core;

public sealed class DetectedField
{
    public int Page;
    public Rect Box;
    public FieldKind Kind;
    public string Name = "";
    public string Source = "";
    /// <summary>
    /// Starts true, so a new field is kept unless this is cleared.
    /// </summary>
    public bool Keep = true;
}
