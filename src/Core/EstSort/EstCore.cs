/*
 * Defines the fixed set of receipt folders, maps folder ids to display names and relative output
 * paths, and matches free text against a list of property names after folding spelling variants.
 * EstLearnedStore keeps per-sender folder rules in a JSON file in a given directory, keyed by that
 * same normalization, and rewrites the file after every added rule. EstPipelineOptions and
 * EstPipelineItem carry the settings and per-receipt state of a run. An item starts out in
 * "unsortiert" with source "skip" until a classification replaces it.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Norsavio.Core.Ai;

namespace Norsavio.Core.EstSort;

/// <summary>
/// AllowsObjects marks folders whose output path may get a property subfolder; in All only
/// "vermietungen" sets it.
/// </summary>
public sealed record EstFolder(string Id, string DisplayName, bool AllowsObjects);

public static class EstFolders
{
    /// <summary>Folder of skipped receipts, the same as EstSorter.Skip and EstPipeline.Skip use.</summary>
    public const string Other = "unsortiert";

    /// <summary>
    /// Order matters: TryById falls back to the first entry, so "unsortiert" has to stay at index
    /// 0.
    /// </summary>
    public static IReadOnlyList<EstFolder> All { get; } = new[]
    {
        new EstFolder("unsortiert", "Unsortiert", false),
        new EstFolder("arbeitnehmer", "Arbeitnehmer", false),
        new EstFolder("aussergewoehnliche-belastungen", "Außergewöhnliche Belastungen", false),
        new EstFolder("gewerbe", "Gewerbebetriebe & Selbstständige", false),
        new EstFolder("handwerker", "Handwerker- und haushaltsnahe Dienstleistungen", false),
        new EstFolder("kapitalanlagen", "Kapitalanlagen", false),
        new EstFolder("kinder", "Kinder", false),
        new EstFolder("renten", "Renten", false),
        new EstFolder("sonderausgaben", "Sonderausgaben & Spenden", false),
        new EstFolder("vermietungen", "Vermietungen", true),
        new EstFolder("versicherungen", "Versicherungen", false),
        new EstFolder("weitere-einnahmen", "Weitere Einnahmen", false),
    };

    /// <summary>
    /// Built from All during type initialization, with ordinal, case-sensitive keys; a duplicate Id
    /// in All would make ToDictionary throw there.
    /// </summary>
    private static readonly Dictionary<string, EstFolder> _byId =
        All.ToDictionary(f => f.Id, StringComparer.Ordinal);

    public static EstFolder ById(string id)
    {
        if (id == null) throw new ArgumentNullException(nameof(id));
        if (_byId.TryGetValue(id, out var f)) return f;
        // Unlike TryById and DisplayName, an unknown id is an error here, which also makes
        // RelativePath throw for it.
        throw new ArgumentException("Unbekannter Ordner: " + id, nameof(id));
    }

    public static bool TryById(string id, out EstFolder folder)
    {
        // The out value is preset to the first entry, so callers that ignore a false result still
        // get "unsortiert"; on a miss found stays null, which is what the return value tests.
        folder = All[0];
        if (string.IsNullOrEmpty(id)) return false;
        if (_byId.TryGetValue(id, out var found)) folder = found;
        return found != null;
    }

    /// <summary>
    /// An unknown id is returned unchanged as its own display name; a null id throws from the
    /// dictionary lookup.
    /// </summary>
    public static string DisplayName(string id)
        => _byId.TryGetValue(id, out var f) ? f.DisplayName : id;

    /// <summary>
    /// Example: ("vermietungen", " Lindenweg 5 ") gives "Vermietungen/Lindenweg 5", while
    /// ("kinder", "Lindenweg 5") gives just "Kinder" because that folder has AllowsObjects false.
    /// </summary>
    public static string RelativePath(string folderId, string objectName)
    {
        var f = ById(folderId);
        if (f.AllowsObjects && !string.IsNullOrWhiteSpace(objectName))
            return f.DisplayName + "/" + objectName.Trim();
        return f.DisplayName;
    }

    public static IReadOnlyList<string> DefaultObjects { get; } =
        new[] { "Lindenweg 5", "Am Mühlbach 2" };

    /// <summary>
    /// Lower-cases, spells out ß and umlauts and shortens the street word, then keeps letters,
    /// digits, '-' and '+' and turns every other run of characters into one space. Example:
    /// "Hauptstraße 12," becomes "hauptstrasse 12,", then "hauptstr 12,", then "hauptstr 12".
    /// </summary>
    public static string NormalizeAddress(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        // Starting as true keeps leading separators from producing a leading space.
        var lastWasSpace = true;
        // The replacements run in this order, so ß is already "ss" before the street words are
        // shortened.
        var lower = text
            .ToLowerInvariant()
            .Replace("ß", "ss")
            .Replace("ä", "ae")
            .Replace("ö", "oe")
            .Replace("ü", "ue")
            .Replace("strasse", "str")
            .Replace("straße", "str")
            .Replace("str.", "str");
        foreach (var ch in lower)
        {
            if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '+')
            {
                sb.Append(ch);
                lastWasSpace = false;
            }
            else if (!lastWasSpace)
            {
                sb.Append(' ');
                lastWasSpace = true;
            }
        }
        // Trim drops the single trailing space left when the text ends in separators.
        return sb.ToString().Trim().Replace(" .", " ").Trim();
    }

    /// <summary>
    /// Returns the entry from objects as given, not its normalized form; the first matching entry
    /// wins, so list order decides ties.
    /// </summary>
    public static string? MatchObject(string? text, IReadOnlyList<string>? objects)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (objects == null || objects.Count == 0) return null;

        var normInput = NormalizeAddress(text);
        if (normInput.Length == 0) return null;

        // First pass: the whole normalized object name must occur inside the normalized text, e.g.
        // "am muehlbach 2" inside "nebenkosten am muehlbach 2".
        foreach (var obj in objects)
        {
            if (string.IsNullOrWhiteSpace(obj)) continue;
            var normObj = NormalizeAddress(obj);
            if (normObj.Length == 0) continue;
            if (normInput.Contains(normObj, StringComparison.Ordinal))
                return obj;
        }

        // Second pass, reached only when no full name matched: any text word starting with the
        // object's first word counts. Text "Lindenweg 7" matches object "Lindenweg 5" here because
        // "lindenweg" is a prefix of the word "lindenweg".
        foreach (var obj in objects)
        {
            if (string.IsNullOrWhiteSpace(obj)) continue;
            var normObj = NormalizeAddress(obj);
            var keyTokens = normObj.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (keyTokens.Length == 0) continue;
            var head = keyTokens[0];
            // First words shorter than four characters are skipped, so a word like "am" in "Am
            // Mühlbach 2" matches nothing on its own.
            if (head.Length < 4) continue;
            foreach (var token in normInput.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.StartsWith(head, StringComparison.Ordinal))
                    return obj;
            }
        }

        return null;
    }
}

/// <summary>
/// Key holds the normalized value; ObjectName is null when no property applies.
/// </summary>
public sealed record EstLearnedRule(string Type, string Key, string FolderId, string? ObjectName);

/// <summary>
/// Holds learned rules in memory and mirrors them to est-regeln.json in the given directory; an
/// instance reads the file once, in its constructor.
/// </summary>
public sealed class EstLearnedStore
{
    private const string FileName = "est-regeln.json";
    private readonly string _filePath;
    private readonly List<EstLearnedRule> _rules = new();
    /// <summary>
    /// Null ObjectName values are left out of the written file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public EstLearnedStore(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Verzeichnis fehlt.", nameof(directory));
        Directory.CreateDirectory(directory);
        _filePath = Path.Combine(directory, FileName);
        Load();
    }

    public IReadOnlyList<EstLearnedRule> Rules => _rules;

    public void AddSenderRule(string sender, string folderId, string? objectName)
    {
        // Blank input is ignored rather than thrown, and so is a sender that normalizes to
        // nothing, such as one made only of punctuation.
        if (string.IsNullOrWhiteSpace(sender)) return;
        if (string.IsNullOrWhiteSpace(folderId)) return;
        var key = NormalizeSender(sender);
        if (key.Length == 0) return;

        // Removing any existing rule for the same key first keeps at most one sender rule per
        // normalized sender, with the newest choice winning.
        _rules.RemoveAll(r => r.Type == "sender" && r.Key == key);
        _rules.Add(new EstLearnedRule("sender", key, folderId,
            string.IsNullOrWhiteSpace(objectName) ? null : objectName!.Trim()));
        // Every change is written at once; Save swallows errors, so the rule stays in memory for
        // this instance even if the file cannot be written.
        Save();
    }

    public EstLearnedRule? FindSender(string sender)
    {
        if (string.IsNullOrWhiteSpace(sender)) return null;
        var key = NormalizeSender(sender);
        foreach (var r in _rules)
        {
            if (r.Type == "sender" && r.Key == key) return r;
        }
        return null;
    }

    /// <summary>
    /// Reuses address normalization, so "Stadtwerke GmbH." and "stadtwerke gmbh" give the same key
    /// "stadtwerke gmbh".
    /// </summary>
    public static string NormalizeSender(string sender) => EstFolders.NormalizeAddress(sender);

    private void Load()
    {
        // A missing file leaves the rule list empty.
        if (!File.Exists(_filePath)) return;
        try
        {
            var json = File.ReadAllText(_filePath);
            var loaded = JsonSerializer.Deserialize<List<EstLearnedRule>>(json, JsonOpts);
            if (loaded != null)
            {
                // Entries with a blank Type, Key or FolderId are dropped here; a file that fails
                // to read or parse is ignored and leaves the list as it was.
                _rules.Clear();
                foreach (var r in loaded)
                {
                    if (r == null) continue;
                    if (string.IsNullOrWhiteSpace(r.Type) || string.IsNullOrWhiteSpace(r.Key)
                        || string.IsNullOrWhiteSpace(r.FolderId)) continue;
                    _rules.Add(r);
                }
            }
        }
        catch
        {
        }
    }

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(_rules, JsonOpts);
            // The JSON goes to a .tmp file first and replaces the target only after that write
            // succeeded, so a failed write leaves the previous file in place.
            var tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(_filePath)) File.Delete(_filePath);
            File.Move(tmp, _filePath);
        }
        catch
        {
        }
    }
}

public sealed class EstPipelineOptions
{
    public bool Sort { get; init; } = true;
    /// <summary>
    /// Defaults: Sort on, threshold 0.7, AiEnabled off.
    /// </summary>
    public double Threshold { get; init; } = 0.7;
    public IReadOnlyList<string>? Objects { get; init; }
    public EstLearnedStore? Learned { get; init; }
    public bool AiEnabled { get; init; }
    public IAiProvider? Ai { get; init; }
    public CancellationToken CancellationToken { get; init; }
}

public sealed class EstPipelineItem
{
    public string Name { get; set; } = "";
    /// <summary>Key of the receipt, unique within one run (the file path, or the name for split parts).</summary>
    public string SourcePath { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Until a classification is assigned, each item sits in "unsortiert" with confidence 0, no
    /// review flag and source "skip".
    /// </summary>
    public EstClassification Classification { get; set; } = new(
        FolderId: "unsortiert", ObjectName: null, Confidence: 0.0,
        Reason: "Sortieren aus.", NeedsReview: false,
        Alternatives: Array.Empty<EstAlternative>(), Sender: null,
        Source: "skip");
    public string RelativePath { get; set; } = "";
    /// <summary>
    /// Read from the current Classification on each access, so replacing Classification updates it.
    /// </summary>
    public bool NeedsReview => Classification.NeedsReview;
    public byte[]? Bytes { get; set; }
}
