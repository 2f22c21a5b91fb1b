/*
 * Persists settings as separate small text files in the folder given by
 * MkAiAutoEnable.SettingsDir(). Getters read their file on every access and setters write it at
 * once; nothing is cached. Booleans are stored as "1"/"0" and strings are trimmed when read. I/O
 * errors are swallowed: getters fall back to a default and setters silently do nothing. The AI
 * provider settings (key, model, base URL) live in files named after the provider id. Unknown ids
 * are rejected, and lookups fall back to the older openai-compat files or to catalog defaults.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Norsavio.Auth;
using Norsavio.Core.Ai;
using Norsavio.Core.EstSort;

namespace Norsavio;

// Ein Wert je Datei im Einstellungsordner
public static class AppSettings
{
    /// <summary>
    /// Cap on the postponement counter; this class only stores the count, so callers must compare
    /// against it.
    /// </summary>
    public const int UpdateSpaeterMax = 2;

    static string F(string n) => System.IO.Path.Combine(Norsavio.Auth.MkAiAutoEnable.SettingsDir(), n);

    static bool Get(string n, bool def)
    {
        // After trimming, anything other than "1" reads as false ("true" gives false); a missing
        // or unreadable file gives def.
        try { var f = F(n); return File.Exists(f) ? File.ReadAllText(f).Trim() == "1" : def; } catch { return def; }
    }
    static void Set(string n, bool v)
    { try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(F(n))!); File.WriteAllText(F(n), v ? "1" : "0"); } catch { } }

    // Standardprogramm-Pruefung (Hinweis nach Installation, macOS)
    public static bool CheckDefaultApp { get => Get("standardprogramm-pruefen.txt", true); set => Set("standardprogramm-pruefen.txt", value); }

    // Nutzungs-Statistik, Standard an.
    public static bool NutzungStatistik { get => Get("nutzung-statistik.txt", true); set => Set("nutzung-statistik.txt", value); }

    // Kennung fuer die Nutzungs-Statistik; leer = anonym.
    public static string NutzungKennung { get => GetS("nutzung-kennung.txt") ?? ""; set => SetS("nutzung-kennung.txt", value); }

    /// <summary>
    /// Returns "" when the file is missing.
    /// </summary>
    public static string NutzungTag { get => GetS("nutzung-tag.txt") ?? ""; set => SetS("nutzung-tag.txt", value); }
    public static string NutzungDokTag { get => GetS("nutzung-dok-tag.txt") ?? ""; set => SetS("nutzung-dok-tag.txt", value); }

    // Update-Hinweis "spaeter": Version|Anzahl
    static string _SpaeterDatei => "update-spaeter.txt";

    /// <summary>
    /// Parses "version|count", e.g. "1.2|3" gives ("1.2", 3). A missing file, a part count other
    /// than two (including a version containing '|'), or a non-numeric count gives ("", 0).
    /// </summary>
    static (string Version, int Mal) SpaeterStand()
    {
        var teile = (GetS(_SpaeterDatei) ?? "").Split('|');
        if (teile.Length != 2 || !int.TryParse(teile[1], out var mal)) return ("", 0);
        return (teile[0], mal);
    }

    public static int UpdateSpaeterMal(string version)
    {
        var (v, mal) = SpaeterStand();
        // A count stored for a different version counts as 0.
        return v == version ? mal : 0;
    }

    public static void UpdateSpaeterErhoehen(string version)
    {
        var (v, mal) = SpaeterStand();
        // With "1.2|1" stored, passing "1.2" writes "1.2|2" and passing "1.3" writes "1.3|1".
        SetS(_SpaeterDatei, version + "|" + (v == version ? mal + 1 : 1).ToString());
    }

    /// <summary>
    /// An empty file splits into a single part, so SpaeterStand then returns ("", 0).
    /// </summary>
    public static void UpdateSpaeterZuruecksetzen() => SetS(_SpaeterDatei, "");

    static string? GetS(string n)
    {
        // Returning null keeps a missing or unreadable file distinct from an empty one.
        try { var f = F(n); return File.Exists(f) ? File.ReadAllText(f).Trim() : null; } catch { return null; }
    }
    static void SetS(string n, string v)
    { try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(F(n))!); File.WriteAllText(F(n), v); } catch { } }

    public static string Language
    {
        // The setter writes any value unchecked; anything other than "de" or "en" reads back as
        // "system".
        get { var s = GetS("sprache.txt"); return s is "de" or "en" ? s : "system"; }
        set => SetS("sprache.txt", value);
    }

    /// <summary>
    /// A null value is written as "", so it reads back as "" rather than null.
    /// </summary>
    public static string? ZoomMode { get => GetS("zoom.txt"); set => SetS("zoom.txt", value ?? ""); }
    public static bool ZoomMigrated052 { get => Get("zoom-052.txt", false); set => Set("zoom-052.txt", value); }
    public static bool ThumbsVisible { get => Get("miniaturen.txt", true); set => Set("miniaturen.txt", value); }
    public static bool SideTabMigrated0752 { get => Get("seitenleiste-0752.txt", false); set => Set("seitenleiste-0752.txt", value); }
    public static bool ToolsVisible { get => Get("werkzeugleiste.txt", true); set => Set("werkzeugleiste.txt", value); }

    public static string PageLayout
    {
        // Only "einzelseite" survives on both read and write; every other value becomes
        // "fortlaufend".
        get => GetS("seitenansicht.txt") == "einzelseite" ? "einzelseite" : "fortlaufend";
        set => SetS("seitenansicht.txt", value == "einzelseite" ? "einzelseite" : "fortlaufend");
    }

    public static string Theme
    {
        // Same pattern as Language: only "hell" or "dunkel" are kept on read, otherwise "system".
        get { var s = GetS("farbschema.txt"); return s is "hell" or "dunkel" ? s : "system"; }
        set => SetS("farbschema.txt", value);
    }

    public static bool AiEnabled { get => Get("ki-funktionen.txt", false); set => Set("ki-funktionen.txt", value); }
    public static string MistralApiKey { get => GetS("mistral-api-key.txt") ?? ""; set => SetS("mistral-api-key.txt", value.Trim()); }

    public static string AiProviderId
    {
        // The id comes from AiCatalog.Migrate, using both the stored provider id and the stored
        // openai-compat base URL; on write the value passes through AiCatalog.Normalize.
        get => AiCatalog.Migrate(GetS("ki-anbieter.txt"), GetS("openai-compat-basis-url.txt"));
        set => SetS("ki-anbieter.txt", AiCatalog.Normalize(value));
    }

    public static string OpenAiCompatibleApiKey { get => GetS("openai-compat-api-key.txt") ?? ""; set => SetS("openai-compat-api-key.txt", value.Trim()); }
    public static string OpenAiCompatibleBaseUrl { get => GetS("openai-compat-basis-url.txt") ?? ""; set => SetS("openai-compat-basis-url.txt", value.Trim()); }
    public static string OpenAiCompatibleModel { get => GetS("openai-compat-modell.txt") ?? ""; set => SetS("openai-compat-modell.txt", value.Trim()); }
    public static bool AiFilterEnabled { get => Get("ki-daten-filtern.txt", true); set => Set("ki-daten-filtern.txt", value); }

    public static int AiChatWidth
    {
        // A missing or non-integer value gives 420; no range is enforced on read or write.
        get => int.TryParse(GetS("ki-chat-breite.txt"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var w) ? w : 420;
        set => SetS("ki-chat-breite.txt", value.ToString(CultureInfo.InvariantCulture));
    }

    public static string? WindowPlacement
    {
        get
        {
            try { var f = F("fenster.txt"); return File.Exists(f) ? File.ReadAllText(f).Trim() : null; } catch { return null; }
        }
        // A null value is written as an empty file, which the getter returns as "".
        set
        { try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(F("fenster.txt"))!); File.WriteAllText(F("fenster.txt"), value ?? ""); } catch { } }
    }

    /// <summary>
    /// For "mistral" and "openai-compat" these are the same files MistralApiKey and
    /// OpenAiCompatibleApiKey use, so both routes see one value. Every other id is embedded in the
    /// file name.
    /// </summary>
    static string AiKeyFile(string id) => id switch
    {
        "mistral" => "mistral-api-key.txt",
        "openai-compat" => "openai-compat-api-key.txt",
        _ => "ki-key-" + id + ".txt",
    };

    static string AiModelFile(string id) => id switch
    {
        "mistral" => "mistral-modell.txt",
        "openai-compat" => "openai-compat-modell.txt",
        _ => "ki-modell-" + id + ".txt",
    };

    static string AiUrlFile(string id) => id == "openai-compat" ? "openai-compat-basis-url.txt" : "ki-url-" + id + ".txt";

    /// <summary>
    /// Because the id becomes part of a file name, only ids AiCatalog knows are accepted. For any
    /// other id, the getters below return "" and the setters do nothing.
    /// </summary>
    static bool IsSafeProviderId(string id) => AiCatalog.IsKnown(id);

    public static string GetAiApiKey(string id)
    {
        if (!IsSafeProviderId(id)) return "";
        var s = GetS(AiKeyFile(id)) ?? "";
        if (s.Length > 0) return s;
        // Fallback when this provider has no key of its own: if the stored openai-compat base URL
        // migrates to this id, the old openai-compat key is returned.
        if (id != "openai-compat" && id != "mistral" && AiCatalog.Migrate("openai-compat", GetS("openai-compat-basis-url.txt")) == id)
            return GetS("openai-compat-api-key.txt") ?? "";
        return "";
    }

    public static void SetAiApiKey(string id, string? value)
    {
        if (!IsSafeProviderId(id)) return;
        SetS(AiKeyFile(id), (value ?? "").Trim());
    }

    public static string GetAiModel(string id)
    {
        if (!IsSafeProviderId(id)) return "";
        var s = GetS(AiModelFile(id)) ?? "";
        if (s.Length > 0) return s;
        // Same fallback as GetAiApiKey, using the old openai-compat model file.
        if (id != "openai-compat" && id != "mistral" && AiCatalog.Migrate("openai-compat", GetS("openai-compat-basis-url.txt")) == id)
            return GetS("openai-compat-modell.txt") ?? "";
        return "";
    }

    public static void SetAiModel(string id, string? value)
    {
        if (!IsSafeProviderId(id)) return;
        var info = AiCatalog.Get(id);
        var model = (value ?? "").Trim();
        // A model equal to the catalog default (ordinal comparison, after trimming) is stored as
        // empty, so GetAiModel returns "" for it.
        if (info.DefaultModel != null && string.Equals(model, info.DefaultModel, StringComparison.Ordinal)) model = "";
        SetS(AiModelFile(id), model);
    }

    public static string GetAiBaseUrl(string id)
    {
        if (!IsSafeProviderId(id)) return "";
        var s = GetS(AiUrlFile(id)) ?? "";
        if (s.Length > 0) return s;
        // The stored URL wins; otherwise the catalog default is used, and "" if there is none.
        return AiCatalog.Get(id).DefaultBaseUrl ?? "";
    }

    /// <summary>
    /// Unlike GetAiBaseUrl, this applies no catalog default and returns "" when nothing is stored.
    /// </summary>
    public static string GetAiBaseUrlStored(string id)
    {
        if (!IsSafeProviderId(id)) return "";
        return GetS(AiUrlFile(id)) ?? "";
    }

    public static void SetAiBaseUrl(string id, string? value)
    {
        if (!IsSafeProviderId(id)) return;
        var url = (value ?? "").Trim();
        var def = AiCatalog.Get(id).DefaultBaseUrl;
        // A URL that AiCatalog.SameEndpoint treats as the default is stored as empty, so reads
        // fall back to the catalog default.
        if (def != null && AiCatalog.SameEndpoint(url, def)) url = "";
        SetS(AiUrlFile(id), url);
    }

    public static IReadOnlyList<string> EstObjects
    {
        get
        {
            var s = GetS("est-objekte.txt");
            if (string.IsNullOrWhiteSpace(s)) return EstFolders.DefaultObjects;
            // CRLF and lone CR become LF, then lines are trimmed and blank ones dropped. If
            // nothing remains, EstFolders.DefaultObjects is returned.
            var list = s.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            return list.Count != 0 ? list : EstFolders.DefaultObjects;
        }
        set
        {
            // Null writes an empty file, which reads back as the default list.
            var lines = (value ?? Array.Empty<string>()).Select(l => (l ?? "").Trim()).Where(l => l.Length > 0);
            SetS("est-objekte.txt", string.Join("\n", lines));
        }
    }

    public static double EstThreshold
    {
        get
        {
            var s = GetS("est-schwelle.txt");
            // A missing or unparseable value gives 0.7; a parsed value is clamped first.
            if (s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return ClampEstThreshold(v);
            return 0.7;
        }
        // Stored with two decimals after clamping, e.g. 0.834 is written as "0.83" and 1.2 as
        // "0.95".
        set => SetS("est-schwelle.txt", ClampEstThreshold(value).ToString("0.00", CultureInfo.InvariantCulture));
    }

    public static bool EstAi { get => Get("est-ki.txt", true); set => Set("est-ki.txt", value); }

    /// <summary>
    /// Keeps the value within 0.5 to 0.95, e.g. 0.3 becomes 0.5.
    /// </summary>
    static double ClampEstThreshold(double v) => v < 0.5 ? 0.5 : v > 0.95 ? 0.95 : v;
}
