using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Norsavio.Core;

/// <summary>
/// Self-update. The package is applied over the installation. Every archive is
/// signed with an Ed25519 key, so a takeover of the download host cannot push
/// executable code. Nothing is written to disk until the signature of the
/// archive in hand has been verified.
/// </summary>
public static class UpdatePackage
{
    /// <summary>Base64 Ed25519 public key burnt into the build.</summary>
    public const string PublicKey = "hvUjCt86fJns08qvHc/3SpJN4syvqu3Xt6Y1JtsDhAo=";

    /// <summary>
    /// Urgent and Notify here are defaults; a package's own value overrides them.
    /// </summary>
    public record Manifest(string Version, string MinVersion, string Notes, List<Package> Packages,
        bool? Urgent = null, bool? Notify = null);

    /// <summary>
    /// A package Version that is null or blank falls back to the manifest Version.
    /// </summary>
    public record Package(string Arch, string File, long Size, string Sha256, string Signature,
        string? Version = null, bool? Urgent = null, bool? Notify = null);

    /// <summary>
    /// Whether a package must be installed at once, without asking – security
    /// fixes, work that must not be left half done.
    /// </summary>
    public static bool IsUrgent(Manifest m, Package p) => p.Urgent ?? m.Urgent ?? false;

    /// <summary>Whether the update is announced to the user.</summary>
    public static bool IsNotify(Manifest m, Package p) => p.Notify ?? m.Notify ?? true;

    /// <summary>Each platform has its own version stamp.</summary>
    public static string VersionFor(Manifest m, Package p) =>
        string.IsNullOrWhiteSpace(p.Version) ? m.Version : p.Version!;

    /// <summary>
    /// The package for this platform, but only if it is actually newer
    /// than what is installed.
    /// </summary>
    public static Package? Select(Manifest m, string arch, Version installed)
    {
        // The first package whose Arch matches exactly wins; any later duplicates are ignored.
        var p = m.Packages.FirstOrDefault(x => x.Arch == arch);
        if (p == null) return null;
        // An unparsable package version counts as not newer, so that package is never offered.
        return Version.TryParse(VersionFor(m, p), out var v) && v > installed ? p : null;
    }

    /// <summary>
    /// Platform identifier, e.g. <c>x64</c>, <c>mac-arm64</c>,
    /// <c>linux-x64</c>.
    /// </summary>
    public static string Arch
    {
        get
        {
            // Every architecture other than Arm64 is reported as x64.
            var a = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";
            if (OperatingSystem.IsMacOS()) return "mac-" + a;
            if (OperatingSystem.IsLinux()) return "linux-" + a;
            // Without a prefix this is the Windows identifier, e.g. "x64" or "arm64".
            return a;
        }
    }

    public static bool IsMacArch(string arch) => arch.StartsWith("mac-", StringComparison.Ordinal);
    public static bool IsLinuxArch(string arch) => arch.StartsWith("linux-", StringComparison.Ordinal);

    /// <summary>The signed message, identical for signing and verification.</summary>
    private static byte[] Message(string version, string arch, string sha)
        => Encoding.UTF8.GetBytes($"norsavio|{version}|{arch}|{sha.ToLowerInvariant()}");

    public static string Sign(byte[] privateKey, string version, string arch, string sha)
    {
        var s = new Ed25519Signer();
        s.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        var m = Message(version, arch, sha);
        s.BlockUpdate(m, 0, m.Length);
        return Convert.ToBase64String(s.GenerateSignature());
    }

    public static bool Verify(string version, string arch, string sha, string signatureB64,
        string? publicKeyB64 = null)
    {
        try
        {
            var s = new Ed25519Signer();
            // A null key falls back to the built-in PublicKey; a malformed key or signature throws
            // inside the try and counts as invalid.
            s.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(publicKeyB64 ?? PublicKey), 0));
            var m = Message(version, arch, sha);
            s.BlockUpdate(m, 0, m.Length);
            return s.VerifySignature(Convert.FromBase64String(signatureB64));
        }
        catch { return false; }
    }

    public static (byte[] privateSeed, string publicKeyB64) NewKey()
    {
        // The private key is stored as its 32-byte seed, and the public key is derived from it.
        var priv = new Ed25519PrivateKeyParameters(new SecureRandom());
        return (priv.GetEncoded(), Convert.ToBase64String(priv.GeneratePublicKey().GetEncoded()));
    }

    /// <summary>
    /// Lowercase hex, matching Message, so a signature made from this value verifies.
    /// </summary>
    public static string Sha256(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// The typed update manifest. <c>Notes</c> is normally a single line, but it
    /// may be an object or an array – e.g. <c>{ "de": "…", "en": "…" }</c>. Such a
    /// value is turned into text first, so the manifest still deserializes.
    /// </summary>
    public static Manifest ParseManifest(string json)
    {
        var doc = json;
        try
        {
            var docOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using var d = JsonDocument.Parse(json, docOptions);
            // Only a non-string "notes" is rewritten; a string, a missing property or input that
            // is not valid JSON leaves the text unchanged.
            if (d.RootElement.TryGetProperty("notes", out var n) && n.ValueKind != JsonValueKind.String)
            {
                // JsonDocument is read-only, so the text field is rebuilt through
                // JsonNode and the whole object re-encoded.
                if (System.Text.Json.Nodes.JsonNode.Parse(json, null, docOptions) is System.Text.Json.Nodes.JsonObject root)
                {
                    root["notes"] = TextAus(n);
                    // Re-encoding drops comments and trailing commas; the strict decode below
                    // accepts both anyway.
                    doc = root.ToJsonString();
                }
            }
        }
        catch { /* not an object; the strict decode below reports it properly */ }

        // Property names match case-insensitively, so "notes" in the JSON binds to Notes.
        return JsonSerializer.Deserialize<Manifest>(doc,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip })
            ?? throw new InvalidDataException("Manifest ungültig");
    }

    // A non-string label becomes its JSON text; nothing is discarded.
    private static string TextAus(System.Text.Json.JsonElement e) => e.ValueKind switch
    {
        System.Text.Json.JsonValueKind.Object => string.Join("\n",
            e.EnumerateObject().Select(kv => kv.Name + ": " +
                (kv.Value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? kv.Value.GetString() : kv.Value.ToString()))),
        System.Text.Json.JsonValueKind.Array => string.Join("\n",
            e.EnumerateArray().Select(x =>
                x.ValueKind == System.Text.Json.JsonValueKind.String ? x.GetString() : x.ToString())),
        _ => e.ToString()
    };

    /// <summary>
    /// Checks a downloaded update before anything is written to disk: size,
    /// checksum, signature and the internal package structure must all agree.
    /// </summary>
    public static void Check(Manifest m, Package p, byte[] zip, Version installed, string? pub = null)
    {
        // The version of the package itself – it may differ from the manifest's Version.
        var pkgVer = VersionFor(m, p);
        // A version that cannot be parsed is rejected just like one that is not newer.
        if (!Version.TryParse(pkgVer, out var nv) || nv <= installed)
            throw new InvalidDataException("Keine neuere Version.");
        // An installation below the minimum version is never updated this way:
        // it is left untouched and the user has to update manually.
        if (Version.TryParse(m.MinVersion, out var minV) && installed < minV)
            throw new InvalidDataException("Dieses Update setzt mindestens Version " + m.MinVersion
                + " voraus – bitte das Setup von updates.example verwenden.");
        // Size and hash are checked before the signature, so a truncated or damaged download is
        // reported as such.
        if (zip.Length != p.Size) throw new InvalidDataException("Paketgröße stimmt nicht.");
        string sha = Sha256(zip);
        if (!sha.Equals(p.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Prüfsumme stimmt nicht.");
        // The signature covers version, arch and the hash just computed, so a valid signature
        // cannot be moved to another platform or version stamp.
        if (!Verify(pkgVer, p.Arch, sha, p.Signature, pub))
            throw new InvalidDataException("Signatur ungültig – Update verworfen.");

        // Applies only to entries of the archive already verified; a name containing ".." or a
        // rooted path rejects the whole package.
        using var z = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
        foreach (var e in z.Entries)
            if (e.FullName.Contains("..") || Path.IsPathRooted(e.FullName))
                throw new InvalidDataException("Unzulässiger Pfad im Paket.");
        if (IsMacArch(p.Arch))
        {
            if (z.GetEntry("Norsavio.app/Contents/MacOS/Norsavio") == null)
                throw new InvalidDataException("Paket enthält keine Norsavio.app.");
        }
        else if (IsLinuxArch(p.Arch))
        {
            if (z.GetEntry("Norsavio") == null)
                throw new InvalidDataException("Paket enthält kein Norsavio.");
        }
        else if (z.GetEntry("Norsavio.exe") == null)
            throw new InvalidDataException("Paket enthält kein Norsavio.exe.");
    }

    /// <summary>
    /// Writes the package over the installation. Files that are replaced are
    /// moved to a backup folder first; on any error the previous state is
    /// restored and the error is rethrown. <paramref name="failAfter"/> simulates
    /// a failure after that many files.
    /// </summary>
    public static void Apply(byte[] zip, string installDir, Action<string>? log = null, int failAfter = -1)
    {
        var backup = Path.Combine(installDir, ".update-backup");
        // A backup left by an earlier run is discarded, so after this point the folder holds only
        // files replaced by this run.
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
        Directory.CreateDirectory(backup);
        var replaced = new List<string>();
        var added = new List<string>();
        try
        {
            using var z = new ZipArchive(new MemoryStream(zip));
            int count = 0;
            // Entries with an empty Name are directory entries; their folders are created when the
            // files under them are written.
            foreach (var e in z.Entries.Where(x => !string.IsNullOrEmpty(x.Name)))
            {
                // Counts only file entries; with failAfter 0 the first file already fails, and any
                // negative value disables the simulation.
                if (failAfter >= 0 && count++ >= failAfter)
                    throw new IOException("Simulierter Fehler");
                var target = Path.GetFullPath(Path.Combine(installDir, e.FullName));
                // Second guard on top of Check: the resolved path must still lie under the
                // installation folder, compared case-insensitively.
                if (!target.StartsWith(Path.GetFullPath(installDir), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Unzulässiger Pfad");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Only files that already exist are moved aside; new files are recorded separately
                // so a rollback can delete them.
                if (File.Exists(target))
                {
                    var saved = Path.Combine(backup, e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
                    MoveWithRetry(target, saved);
                    replaced.Add(e.FullName);
                }
                else added.Add(e.FullName);
                e.ExtractToFile(target, true);
                log?.Invoke("ersetzt: " + e.FullName);
            }
        }
        catch
        {
            log?.Invoke("Fehler – stelle alten Stand wieder her");
            // Rollback first deletes the files this run added, then moves the saved originals
            // back; each step swallows its own errors so one stuck file does not stop the rest.
            foreach (var name in added)
            {
                try { File.Delete(Path.Combine(installDir, name)); } catch { }
            }
            foreach (var name in replaced)
            {
                var target = Path.Combine(installDir, name);
                try
                {
                    // Removes the partly written new file so the saved original can take its
                    // place.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(Path.Combine(backup, name), target);
                }
                catch { }
            }
            // The original exception is rethrown after the rollback, so the caller sees the actual
            // failure rather than any rollback error.
            throw;
        }
    }

    /// <summary>Removes the backup folder left by <see cref="Apply"/>.</summary>
    public static void CleanupBackup(string installDir)
    {
        try { Directory.Delete(Path.Combine(installDir, ".update-backup"), true); } catch { }
    }

    // A running file may be locked for a moment; retry for about ten seconds.
    private static void MoveWithRetry(string from, string to)
    {
        // Gives up after the 41st failed attempt and lets that exception escape; 40 retries at 250
        // ms make the roughly ten seconds.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(from, to, true);
                return;
            }
            catch (IOException) when (attempt < 40) { Thread.Sleep(250); }
            catch (UnauthorizedAccessException) when (attempt < 40) { Thread.Sleep(250); }
        }
    }
}
