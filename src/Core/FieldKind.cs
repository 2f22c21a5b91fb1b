using System.Text.Json.Serialization;

namespace Norsavio.Core;

// ---- PDF-AcroForm-Modell (Formular-PDF-Editor) ----

/// <summary>Feldart für den Editor.</summary>
public enum FieldKind { Text, Check, Radio, List, Combo, Signature }
