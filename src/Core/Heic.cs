using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using SkiaSharp;

namespace Norsavio.Core;

/// <summary>
/// HEIC/HEIF-Bilder in PNG wandeln: unter macOS mit sips, sonst mit
/// libheif, das zur Laufzeit geladen und über eigene Deklarationen
/// angesprochen wird.
/// </summary>
public static class Heic
{
    #region libheif-Bindings

    private const string Lib = "libheif";

    [DllImport(Lib)]
    private static extern HeifError heif_init(nint p);

    [DllImport(Lib)]
    private static extern nint heif_context_alloc();

    [DllImport(Lib)]
    private static extern void heif_context_free(nint c);

    /// <summary>
    /// The context reads straight from the caller's buffer, so that memory must stay pinned until
    /// heif_context_free.
    /// </summary>
    [DllImport(Lib, CharSet = CharSet.Ansi)]
    private static extern HeifError heif_context_read_from_memory_without_copy(
        nint c, nint mem, nuint size, nint opt);

    [DllImport(Lib)]
    private static extern HeifError heif_context_get_primary_image_handle(nint c, out nint h);

    [DllImport(Lib)]
    private static extern void heif_image_handle_release(nint h);

    [DllImport(Lib)]
    private static extern HeifError heif_decode_image(
        nint h, out nint img, int colorspace, int chroma, nint opt);

    [DllImport(Lib)]
    private static extern void heif_image_release(nint img);

    [DllImport(Lib)]
    private static extern int heif_image_get_width(nint img, int channel);

    [DllImport(Lib)]
    private static extern int heif_image_get_height(nint img, int channel);

    [DllImport(Lib)]
    private static extern nint heif_image_get_plane_readonly(nint img, int channel, out int stride);

    /// <summary>
    /// This mirrors the struct libheif returns by value: Code 0 means success, and Message points
    /// to native text that is not freed here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HeifError
    {
        public int Code;
        public int Subcode;
        public nint Message;
    }

    #endregion

    #region Dateitest und Konvertierung

    public static bool IsHeic(string f) => Path.GetExtension(f).ToLowerInvariant() is ".heic" or ".heif" or ".hif";

    /// <summary>
    /// Wandelt eine HEIC-Datei in ein temporäres PNG (Aufrufer muss es löschen).
    /// Bei Bildern mit mehreren Aufnahmen zählt die Hauptansicht.
    /// </summary>
    public static string ToPng(string f)
    {
        // macOS: Dekodierung über das System (sips/ImageIO), kein eigener
        // Decoder
        if (OperatingSystem.IsMacOS())
        {
            var outPath = Path.Combine(Path.GetTempPath(), "norsavio-heic-" + Guid.NewGuid().ToString("N") + ".png");
            var psi = new ProcessStartInfo("/usr/bin/sips")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // Each argument is added on its own, so paths with spaces reach sips unchanged and no
            // quoting is needed.
            foreach (var a in new[] { "-s", "format", "png", f, "--out", outPath }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // If sips is still running after 60 s, reading ExitCode throws instead of returning a
            // code.
            p.WaitForExit(60000);
            if (p.ExitCode != 0 || !File.Exists(outPath))
                throw new InvalidOperationException(
                    "HEIC-Bild nicht lesbar: " + Path.GetFileName(f));
            return outPath;
        }

        // Setting NORSAVIO_HEIF_SO also sends other non-macOS systems through libheif, with the
        // library loaded from that path.
        if (OperatingSystem.IsWindows() || Environment.GetEnvironmentVariable("NORSAVIO_HEIF_SO") is { Length: > 0 })
        {
            // Windows: eingebettete libheif.dll (siehe EnsureLib); sonst die
            // über NORSAVIO_HEIF_SO angegebene Datei.
            var tmp = Path.Combine(Path.GetTempPath(), "norsavio-heic-" + Guid.NewGuid().ToString("N") + ".png");
            Decode(f, tmp);
            return tmp;
        }

        if (OperatingSystem.IsLinux())
        {
            // Linux: libheif aus dem Anwendungsverzeichnis oder vom System.
            var tmp = Path.Combine(Path.GetTempPath(), "norsavio-heic-" + Guid.NewGuid().ToString("N") + ".png");
            Decode(f, tmp);
            return tmp;
        }

        throw new PlatformNotSupportedException("HEIC wird auf diesem System nicht unterstützt.");
    }

    private static void Ok(HeifError e, string f)
    {
        if (e.Code != 0)
            throw new InvalidOperationException(
                $"HEIC-Bild nicht lesbar: {Path.GetFileName(f)} ({Marshal.PtrToStringAnsi(e.Message)})");
    }

    private static bool _res;

    /// <summary>
    /// Registriert einmalig einen DllImport-Resolver für libheif: die über
    /// NORSAVIO_HEIF_SO angegebene Datei, unter Linux die Kandidaten aus
    /// LinuxHeifCandidates, sonst die eingebettete libheif.dll, die unter
    /// einem inhaltsbasierten Verzeichnis in %LocalAppData% abgelegt wird
    /// (falls noch nicht vorhanden).
    /// </summary>
    private static void EnsureLib()
    {
        // The resolver can be registered only once per assembly, so later calls return early.
        if (_res) return;

        _res = true;
        var asm = typeof(Heic).Assembly;
        // heif_* wird als statische DllImport-Aufrufe kompiliert, daher
        // auf unser Modul umleiten: entweder die angegebene libheif-Datei
        // (NORSAVIO_HEIF_SO), unter Linux die Systembibliothek oder die
        // eingebettete Windows-Kopie, geladen von %LocalAppData%.
        NativeLibrary.SetDllImportResolver(asm, (name, a, path) =>
        {
            // Returning zero for other names leaves them to the runtime's default probing.
            if (name != Lib) return nint.Zero;

            var so = Environment.GetEnvironmentVariable("NORSAVIO_HEIF_SO");
            // An explicit path has priority on every platform. A load failure here throws instead
            // of falling back.
            if (so is { Length: > 0 })
                return NativeLibrary.Load(so);

            if (OperatingSystem.IsLinux())
            {
                foreach (var candidate in LinuxHeifCandidates())
                    if (NativeLibrary.TryLoad(candidate, out var handle))
                        return handle;
                // If no candidate loads, the runtime's default probing is used, and heif_init can
                // then fail with DllNotFoundException.
                return nint.Zero;
            }
            using var stream = asm.GetManifestResourceStream("native.libheif.dll");
            if (stream == null) return nint.Zero;

            using var mem = new MemoryStream();
            stream.CopyTo(mem);
            var bytes = mem.ToArray();

            // The folder name is the first 16 hex characters of the DLL's SHA-256, so each
            // distinct embedded build gets its own folder and is never overwritten by another one.
            var inner = Convert.ToHexString(SHA256.HashData(bytes))[..16];
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Norsavio", "native", inner);
            var dest = Path.Combine(dir, "libheif.dll");

            // The length check rewrites a copy whose size differs from the embedded bytes, such as
            // a partly written file.
            if (!File.Exists(dest) || new FileInfo(dest).Length != bytes.Length)
            {
                Directory.CreateDirectory(dir);
                // Each process writes its own temp file and then moves it into place, so no
                // process ever loads a half-written DLL.
                var tmpFile = dest + "." + Environment.ProcessId + ".tmp";
                File.WriteAllBytes(tmpFile, bytes);
                try
                {
                    File.Move(tmpFile, dest, true);
                }
                catch
                {
                    // If the move fails because another process already put the file in place,
                    // that copy is used.
                    if (!File.Exists(dest)) throw;
                }
            }

            return NativeLibrary.Load(dest);
        });
    }

    /// <summary>
    /// Linux-Kandidaten für libheif: zuerst libheif.so.1 und libheif.so im
    /// Anwendungsverzeichnis und im Verzeichnis der ausführbaren Datei,
    /// danach libheif.so.1 über die normale Suche des Systems.
    /// </summary>
    private static IEnumerable<string> LinuxHeifCandidates()
    {
        var names = new[] { "libheif.so.1", "libheif.so" };
        var dirs = new List<string>();

        var baseDir = AppContext.BaseDirectory;
        if (!string.IsNullOrEmpty(baseDir)) dirs.Add(baseDir);
        var exe = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(exe))
        {
            var exeDir = Path.GetDirectoryName(exe);
            if (!string.IsNullOrEmpty(exeDir) && !dirs.Contains(exeDir)) dirs.Add(exeDir);
        }

        foreach (var dir in dirs)
            foreach (var name in names)
                yield return Path.Combine(dir, name);

        // The bare name is left to the system loader's normal search path.
        yield return names[0];
    }

    /// <summary>Dekodiert das Hauptbild mit libheif als RGBA und schreibt
    /// es als PNG.</summary>
    private static void Decode(string f, string outPng)
    {
        EnsureLib();
        // This is the first real native call, so a library that cannot be resolved shows up here.
        try { heif_init(nint.Zero); }
        catch (DllNotFoundException)
        {
            throw new InvalidOperationException(
                OperatingSystem.IsLinux()
                    ? "HEIC-Unterstützung fehlt (libheif nicht gefunden). Bitte das Paket libheif1 installieren oder NORSAVIO_HEIF_SO setzen."
                    : "HEIC-Unterstützung fehlt (libheif.dll nicht gefunden) – bitte Norsavio neu installieren.");
        }

        var bytes = File.ReadAllBytes(f);
        // The array is pinned because libheif keeps its address until the context is freed.
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        var ctx = heif_context_alloc();
        nint handle = nint.Zero, img = nint.Zero;
        try
        {
            Ok(heif_context_read_from_memory_without_copy(
               ctx, pin.AddrOfPinnedObject(), (nuint)bytes.Length, nint.Zero), f);
            Ok(heif_context_get_primary_image_handle(ctx, out handle), f);
            Ok(heif_decode_image(handle, out img, /*RGB*/ 1, /*RGBA interleaved*/ 11, nint.Zero), f);

            // Channel 10 is the interleaved plane matching chroma 11, with 4 bytes per pixel.
            int w = heif_image_get_width(img, /*Interleaved*/ 10);
            int h = heif_image_get_height(img, 10);
            var plane = heif_image_get_plane_readonly(img, 10, out int stride);

            using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            var pixels = bmp.GetPixels();
            // Rows are copied one by one because libheif's stride and SkiaSharp's RowBytes can
            // both be larger than w * 4. For example, w = 3 needs 12 bytes per row.
            var row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(plane + y * stride, row, 0, w * 4);
                Marshal.Copy(row, 0, pixels + y * bmp.RowBytes, w * 4);
            }
            using var pngData = bmp.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(outPng, pngData.ToArray());
        }
        finally
        {
            // Release happens in reverse order of acquisition. The context is freed before the pin
            // is released, because the context still refers to the pinned bytes.
            if (img != nint.Zero) heif_image_release(img);
            if (handle != nint.Zero) heif_image_handle_release(handle);
            heif_context_free(ctx);
            pin.Free();
        }
    }

    #endregion
}
