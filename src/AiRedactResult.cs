using System.Collections.Generic;
using SkiaSharp;

namespace Norsavio;

/// <summary>Eine Schwärzungsbox in der Vorschau: erkannte Angabe oder manuell aufgezogener Bereich.</summary>
public sealed class RedactRow
{
    public string Original { get; init; } = "";
    public string Placeholder { get; init; } = "";
    public string Category { get; init; } = "";
    public SKRectI Box { get; init; }
    public bool IsManual { get; init; }
    /// <summary>Ausgeschaltete Boxen werden nicht geschwärzt.</summary>
    public bool IsEnabled { get; set; } = true;
}

/// <summary>Ergebnis der Schwärzungsvorschau: das geschwärzte Seitenbild, die manuellen Bereiche und die Zahl der geschwärzten Boxen.</summary>
public sealed record AiRedactResult(byte[] RedactedPng, IReadOnlyList<SKRectI> ManualBoxes, int RedactedCount);
