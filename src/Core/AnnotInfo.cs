namespace Norsavio.Core;

/// <summary>
/// Metadata for an existing annotation on a page.
/// </summary>
public record AnnotInfo(
    int Index,
    string Subtype,
    Rect Rect,
    string Contents);
