using System.IO;
using Norsavio.Core.Ai;

namespace Norsavio.Auth;

/// <summary>Einstellungsordner, KI-Freigabe für Pro-Konten und die Zustimmung zum KI-Versand.
/// Ein Wert je Datei im Einstellungsordner, wie in AppSettings.</summary>
public static class MkAiAutoEnable
{
    internal const string ZustimmungDatei = "ki-zustimmung.txt";          // "1" ja, "0" nein, fehlt = nie gefragt
    internal const string WahlDatei = "ki-eigene-wahl.txt";               // "1"/"0": ausdrücklich an/aus gestellt
    const string WechselHinweisDatei = "ki-wechsel-hinweis.txt"; // "1": Hinweis zum Anbieterwechsel gezeigt

    internal static volatile bool _consentPending, _switchNoticePending;

    /// <summary>Benutzerbezogener Einstellungsordner (LocalApplicationData/Norsavio). Wirft nie.</summary>
    public static string SettingsDir()
    {
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            return Path.Combine(root, "Norsavio");
        }
        catch { return Path.Combine(Path.GetTempPath(), "Norsavio"); }
    }

    /// <summary>Zugestimmt im KI-Dialog oder KI selbst in den Einstellungen eingeschaltet.</summary>
    static bool Consented => Read(ZustimmungDatei) == "1" || Read(WahlDatei) == "1";

    /// <summary>Darf etwas an einen KI-Anbieter gehen? Nur mit Pro, eingeschalteter KI und Zustimmung.</summary>
    public static bool AllowsSend() => MkSession.IsPro && AppSettings.AiEnabled && Consented;

    /// <summary>Der Verbindungstest zum Kanzlei-Gateway erst nach der Zustimmung; eigene Schlüssel immer.</summary>
    public static bool AllowsConnectionTest(string providerId) => !AiCatalog.IsKanzlei(providerId) || Consented;

    /// <summary>Die ausdrückliche Wahl beim Speichern der Einstellungen; das Einschalten für Pro übergeht sie nie.</summary>
    public static void RememberUserChoice(bool aiEnabled) => Write(WahlDatei, aiEnabled ? "1" : "0");

    public static bool TakePendingProviderSwitchNotice()
    {
        bool pending = _switchNoticePending;
        _switchNoticePending = false;
        return pending && Read(WechselHinweisDatei) != "1";
    }

    public static void RecordProviderSwitchNotice() => Write(WechselHinweisDatei, "1");

    public static bool TakePendingConsentPrompt()
    {
        bool pending = _consentPending;
        _consentPending = false;
        return pending && MkSession.IsPro && Read(ZustimmungDatei) == null;
    }

    public static string BuildConsentText() =>
        "Mit Norsavio Pro stehen dir die KI-Funktionen zur Verfügung: Fragen zum Dokument, Zusammenfassungen und Bearbeitungsbefehle im Chat."
        + "\n\nWenn du sie einschaltest, gehen Chat-Anfragen an das Gateway der Kanzlei („G-Tools (Kanzlei)“)."
        + " Der Dokumenttext wird nur bei Fragen zum Inhalt und für Zusammenfassungen übermittelt;"
        + " bei reinen Bearbeitungsbefehlen gehen nur Dateiname, Seitenzahl und aktuelle Seite an das Gateway."
        + (AppSettings.AiFilterEnabled
            ? " Der Datenschutzfilter ersetzt erkannte persönliche Angaben vor dem Senden durch Platzhalter."
            : " Der Datenschutzfilter ist ausgeschaltet.")
        + " Anbieter und Modell legt allein die Kanzlei fest."
        + "\n\nDu kannst die KI-Funktionen jederzeit in den Einstellungen wieder ausschalten.";

    public static void RecordConsent(bool accepted) => Write(ZustimmungDatei, accepted ? "1" : "0");

    /// <summary>KI einschalten und auf das Kanzlei-Gateway stellen. War ein eigener Schlüssel hinterlegt,
    /// steht danach der Hinweis zum Anbieterwechsel an.</summary>
    public static void EnableAfterConsent()
    {
        var bisher = AppSettings.AiProviderId;
        if (!AiCatalog.IsKanzlei(bisher) && !string.IsNullOrWhiteSpace(AppSettings.GetAiApiKey(bisher)))
            _switchNoticePending = true;
        AppSettings.AiProviderId = AiCatalog.KanzleiId;
        AppSettings.AiEnabled = true;
    }

    internal static string? Read(string n)
    {
        try { var f = Path.Combine(SettingsDir(), n); return File.Exists(f) ? File.ReadAllText(f).Trim() : null; } catch { return null; }
    }

    internal static void Write(string n, string v)
    { try { Directory.CreateDirectory(SettingsDir()); File.WriteAllText(Path.Combine(SettingsDir(), n), v); } catch { } }
}

/// <summary>KI-Einstellungen zum Konto, nach jeder Änderung der Sitzung angewandt: einem Pro-Konto wird
/// die KI angeboten (Zustimmungs-Dialog) oder nach früherer Zustimmung wieder eingeschaltet.</summary>
public static class MkAiSettings
{
    public static MkAiApplyResult Apply()
    {
        // Ohne Pro und nach einer ausdrücklichen Wahl in den Einstellungen bleibt alles, wie es ist.
        if (!MkSession.IsPro || MkAiAutoEnable.Read(MkAiAutoEnable.WahlDatei) != null) return MkAiApplyResult.NoChange;
        switch (MkAiAutoEnable.Read(MkAiAutoEnable.ZustimmungDatei))
        {
            case null:
                MkAiAutoEnable._consentPending = true;
                return MkAiApplyResult.NeedsConsent;
            case "1" when !AppSettings.AiEnabled:
                MkAiAutoEnable.EnableAfterConsent();
                return MkAiApplyResult.Enabled;
            default:
                return MkAiApplyResult.NoChange;
        }
    }
}
