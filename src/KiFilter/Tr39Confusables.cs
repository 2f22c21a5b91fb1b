using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace KiFilter;

/// <summary>
/// Unicode Technical Standard #39 confusable skeleton data (confusables.txt,
/// Unicode 16.0, 2024-08-14). Stored gzip-compressed as a compact
/// "<cp-hex>\t<target>" line list. Supplemental ASCII->ASCII entries for
/// symbols TR39 omits (so "@" -> "a" registers as a collision) are consulted
/// when a code point has no TR39 entry.
/// </summary>
internal static partial class Tr39Confusables
{
    public const string UnicodeVersion = "16.0.0";
    public const string SourceUrl = "https://www.unicode.org/Public/security/16.0.0/confusables.txt";
    public const string SourceDate = "2024-08-14";

    private static Dictionary<int, string> Load()
    {
        var d = new Dictionary<int, string>(6500);
        using var ms = new MemoryStream(CompactGzip, false);
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var sr = new StreamReader(gz, Encoding.UTF8);
        string? line;
        while ((line = sr.ReadLine()) is not null)
        {
            if (line.Length == 0) continue;
            int tab = line.IndexOf('\t');
            // A line with no tab, or one starting with a tab, has no code point and is skipped.
            if (tab <= 0) continue;
            // Parses the part before the tab as a bare hex code point with no "0x" prefix; the
            // invariant culture keeps parsing independent of the machine locale. A malformed
            // number throws and aborts the whole load.
            int cp = int.Parse(line.AsSpan(0, tab), System.Globalization.NumberStyles.HexNumber,
                               System.Globalization.CultureInfo.InvariantCulture);
            // The target is the rest of the line and may span several characters; a repeated code
            // point keeps its last target.
            d[cp] = line[(tab + 1)..];
        }
        return d;
    }

    /// <summary>TR39 skeleton prototype target for one code point; returns
    /// false and an empty string if it is not confusable with anything.</summary>
    public static bool TryMap(int codePoint, out string mapped)
    {
        if (Map.TryGetValue(codePoint, out mapped!))
            return true;
        // Supplement is consulted only after the TR39 table misses, so it never overrides a TR39
        // entry.
        if (Supplement.TryGetValue(codePoint, out mapped!))
            return true;
        mapped = "";
        return false;
    }
}
