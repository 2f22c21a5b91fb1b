namespace Norsavio.Core;

/// <summary>
/// Kind is a plain string here, while FieldSpec uses FieldKind.
/// </summary>
public record WidgetInfo(int Page, int AnnotIndex, string Name, string Kind, Rect Box);

/// <summary>
/// Beschreibung eines Formularfelds: Art, Name, Seite, Lage und die zugehörigen Optionen.
/// </summary>
public record FieldSpec(
    FieldKind Kind, string Name, int Page, Rect Box,
    string[]? Options = null, string Default = "", bool Multiline = false,
    bool Required = false, string Export = "Ja", double FontSize = 0, string Tooltip = "");

/// <summary>
/// Ein Formularfeld zum Ausfüllen: voller Name, Art ("text", "check", "choice", "radio"),
/// aktueller Wert und die wählbaren Werte (Auswahl- und Optionsfelder).
/// </summary>
public record FormFieldInfo(string Name, string Kind, string Value, string[] Options);
