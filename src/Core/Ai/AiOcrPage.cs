using System.Collections.Generic;

namespace Norsavio.Core.Ai;

/// <summary>Ergebnis der KI-Texterkennung einer Seite: Markdown-Text und, falls geliefert, Textblöcke mit Lage.</summary>
public sealed record AiOcrPage(string Markdown, IReadOnlyList<AiOcrBlock> Blocks);

/// <summary>Ein erkannter Textblock; die Lage ist als Bruchteil, im 0–1000-Raster oder in Pixeln angegeben.</summary>
public sealed record AiOcrBlock(string Text, double X, double Y, double W, double H);
