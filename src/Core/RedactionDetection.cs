using SkiaSharp;

namespace Norsavio.Core;

/// <summary>Eine erkannte Angabe auf dem Seitenbild mit ihrer Box in Bildpixeln.</summary>
public sealed class RedactionDetection
{
    public string Original { get; init; } = "";
    public string Placeholder { get; init; } = "";
    public string Category { get; init; } = "";
    public SKRectI Box { get; init; }
}
