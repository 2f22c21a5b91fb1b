/*
 * Exercises the update path: parsing a JSON manifest, choosing a package by architecture and
 * version, checking checksum, minimum version and signature, and unpacking a zip over an install
 * folder with rollback. Packages are built in memory and keys come from UpdatePackage.NewKey. The
 * signed text ties together version, arch and SHA-256, so each test changes one of these at a time
 * and expects a refusal.
 */
using System.IO.Compression;
using Norsavio.Core;
using Xunit;

namespace Norsavio.Tests;

public class UpdatePackageTests
{
    /// <summary>
    /// Builds a one-entry zip holding the text "neu". The archive is opened with leaveOpen true and
    /// disposed before ToArray, so its central directory is written and the stream is still
    /// readable.
    /// </summary>
    static byte[] Zip(string entry)
    {
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write("neu");
        return ms.ToArray();
    }

    [Fact]
    public void ManifestWithNotesObjectParsesAndSelectsOnlyANewerPackageForTheArch()
    {
        var m = UpdatePackage.ParseManifest("""
            { "version": "2.0.0", "minVersion": "1.0.0", "notes": { "de": "Neu", "en": "New" },
              "packages": [ { "arch": "linux-x64", "file": "a.zip", "size": 1, "sha256": "x", "signature": "y" },
                            { "arch": "x64", "file": "b.zip", "size": 1, "sha256": "x", "signature": "y", "version": "3.0" } ] }
            """);
        Assert.Equal("de: Neu\nen: New", m.Notes);
        // 1.5 is below 2.0.0, so the linux-x64 package is offered. At an equal 2.0.0 Select gives
        // null, and an arch with no package also gives null.
        Assert.Equal("a.zip", UpdatePackage.Select(m, "linux-x64", new Version(1, 5))!.File);
        Assert.Null(UpdatePackage.Select(m, "linux-x64", new Version(2, 0, 0)));
        Assert.Null(UpdatePackage.Select(m, "mac-arm64", new Version(1, 0)));
        // The x64 entry carries its own version 3.0. VersionFor returns it instead of the
        // manifest's 2.0.0, and Select offers the package to 2.5 because 3.0 is newer.
        Assert.Equal("3.0", UpdatePackage.VersionFor(m, UpdatePackage.Select(m, "x64", new Version(2, 5))!));
        // Comments and a trailing comma are allowed beside a notes object.
        var mit = UpdatePackage.ParseManifest("""
            { "version": "2.0.0", // Frühjahr
              "notes": { "de": "Neu" }, "packages": [], }
            """);
        Assert.Equal("de: Neu", mit.Notes);
    }

    [Fact]
    public void CheckRefusesAPackageSignedWithAnotherKeyAndAcceptsItUnderThatKey()
    {
        var zip = Zip("Norsavio.exe");
        var sha = UpdatePackage.Sha256(zip);
        var (priv, pub) = UpdatePackage.NewKey();
        var p = new UpdatePackage.Package("x64", "p.zip", zip.Length, sha, UpdatePackage.Sign(priv, "2.0.0", "x64", sha));
        var m = new UpdatePackage.Manifest("2.0.0", "1.0", "", new() { p });

        // Without the public key argument, Check does not accept this freshly made key's signature
        // and throws. The next call, given pub, passes simply by not throwing.
        var e = Assert.Throws<InvalidDataException>(() => UpdatePackage.Check(m, p, zip, new Version(1, 0)));
        Assert.Contains("Signatur", e.Message);
        UpdatePackage.Check(m, p, zip, new Version(1, 0), pub);
        // The signature is bound to the platform: the same signature for another arch is refused.
        var moved = p with { Arch = "arm64" };
        Assert.Throws<InvalidDataException>(() => UpdatePackage.Check(m, moved, zip, new Version(1, 0), pub));
        // A Linux package holds the program without the .exe ending.
        var linuxZip = Zip("Norsavio");
        var lsha = UpdatePackage.Sha256(linuxZip);
        var lp = new UpdatePackage.Package("linux-x64", "l.zip", linuxZip.Length, lsha, UpdatePackage.Sign(priv, "2.0.0", "linux-x64", lsha));
        UpdatePackage.Check(m, lp, linuxZip, new Version(1, 0), pub);
        // Damaged download and an install below the minimum version are refused before the signature.
        Assert.Contains("Prüfsumme", Assert.Throws<InvalidDataException>(() => UpdatePackage.Check(m, p with { Sha256 = "00" }, zip, new Version(1, 0), pub)).Message);
        Assert.Contains("mindestens", Assert.Throws<InvalidDataException>(() => UpdatePackage.Check(m, p, zip, new Version(0, 5), pub)).Message);
    }

    [Fact]
    public void ApplyRestoresTheOldFilesWhenItFailsHalfway()
    {
        var dir = Directory.CreateTempSubdirectory("norsavio-upd").FullName;
        File.WriteAllText(Path.Combine(dir, "a.txt"), "alt");
        var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var n in new[] { "a.txt", "b.txt" })
                using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write("neu");
        }
        // failAfter: 1 makes Apply throw after one entry. The asserts then find a.txt back at its
        // old text and no b.txt.
        Assert.Throws<IOException>(() => UpdatePackage.Apply(ms.ToArray(), dir, failAfter: 1));
        Assert.Equal("alt", File.ReadAllText(Path.Combine(dir, "a.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "b.txt")));
        // The same bytes applied without failAfter complete and write both entries.
        UpdatePackage.Apply(ms.ToArray(), dir);
        Assert.Equal("neu", File.ReadAllText(Path.Combine(dir, "b.txt")));
    }
}
