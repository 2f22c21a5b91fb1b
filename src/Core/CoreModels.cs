namespace Norsavio.Core;

/// <summary>Logische Operationen; Engine mappt plattformspezifisch.</summary>
public enum BatchOp { Ocr, Compress, PdfA, ToWord, ToImages, OfficeToPdf, Watermark, Redact }

/// <summary>Word/Office→PDF-Engine-Wahl (wie MP-Batch "Use Microsoft Word instead
/// of LibreOffice"). Auto = Word erst, sonst LibreOffice.</summary>
public enum OfficeEngine { Auto, MicrosoftOffice, LibreOffice, Builtin }

/// <summary>Wasserzeichen-/Kopf-/Fußzeile-Position.</summary>
public enum StampPos { TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }

/// <summary>Absatz-/Feldausrichtung.</summary>
public enum TextAlign { Left, Center, Right, Justify }
