using System.Collections.Generic;

namespace Norsavio;

/// <summary>Ergebnis des Datenschutzfilters: der zu sendende Text und die Zuordnung Platzhalter → Original.</summary>
public sealed class AiFilterResult
{
    public AiFilterResult(string text, IReadOnlyDictionary<string, string> placeholderToOriginal)
    {
        Text = text;
        PlaceholderToOriginal = placeholderToOriginal;
    }

    public string Text { get; }
    public IReadOnlyDictionary<string, string> PlaceholderToOriginal { get; }
}

/// <summary>Eine Zeile der erkannten Angaben im Filterdialog; abgewählte Angaben bleiben im Text stehen.</summary>
public sealed class FilterRow
{
    public FilterRow(string original, string placeholder, bool isChecked)
    {
        Original = original;
        Placeholder = placeholder;
        IsChecked = isChecked;
    }

    public string Original { get; }
    public string Placeholder { get; }
    public bool IsChecked { get; set; }
}
