namespace Norsavio.Auth;

/// <summary>Öffnet eine URL im System-Standardbrowser. Als Schnittstelle,
/// damit Norsavio.Core keine direkte UI-Plattform-Abhängigkeit bekommt.
/// Die UI injiziert eine Implementierung.</summary>
public interface IMkBrowser { void Open(string url); }

/// <summary>Ergebnis von <see cref="MkAiSettings.Apply"/>.</summary>
public enum MkAiApplyResult
{
    /// <summary>Keine Änderung nötig – kein Banner, kein Dialog.</summary>
    NoChange,
    /// <summary>Anbieter hat Opt-In, der Benutzer hat es noch nicht bestätigt →
    /// AI bleibt aus, die UI muss den Opt-In-Dialog anzeigen.</summary>
    NeedsConsent,
    /// <summary>KI ist jetzt an.</summary>
    Enabled
}
