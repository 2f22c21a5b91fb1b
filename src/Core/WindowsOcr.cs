/*
 * Runs the built-in Windows text recognizer on a page image by starting Windows PowerShell with an
 * embedded script, then parses the script's tab-separated word lines into PdfTools.OcrWord values.
 * Recognize passes the image path and language tags through environment variables, then waits for
 * the helper through WaitForHelper, which kills it on cancellation or timeout. Output lines with
 * fewer than five fields, blank text or non-integer coordinates are skipped.
 */
using System.Diagnostics;
using System.Text;

namespace Norsavio.Core;

/// <summary>
/// Die eingebaute Texterkennung von Windows (Windows.Media.Ocr). Das Programm zielt auf net10.0
/// ohne WinRT-Projektion, daher läuft die Erkennung in Windows PowerShell, die WinRT-Typen selbst
/// laden kann. Das Skript gibt je Wort eine Zeile „links, oben, Breite, Höhe, Text“ (Pixel des
/// Bildes, Ursprung oben links, Tabulator-getrennt) aus.
/// </summary>
public static class WindowsOcr
{
    /// <summary>
    /// The time limit Recognize passes to WaitForHelper: 120 000 ms, which is two minutes.
    /// </summary>
    const int TimeoutMs = 120_000;

    /// <summary>Waits for an OCR helper process in 200 ms steps and returns what it wrote; on
    /// cancellation or after <paramref name="timeoutMs"/> it is killed.</summary>
    internal static (string Out, string Err) WaitForHelper(Process p, int timeoutMs, string timeoutText, CancellationToken ct)
    {
        // Both pipes are drained asynchronously before waiting, so the child cannot stall on a
        // full output buffer while this method waits for it to exit.
        var outTask = p.StandardOutput.ReadToEndAsync();
        var errTask = p.StandardError.ReadToEndAsync();
        var sw = Stopwatch.StartNew();
        // Each 200 ms poll rechecks cancellation and the elapsed time. With 120 000 ms that is
        // about 600 polls before the helper is killed.
        while (!p.WaitForExit(200))
        {
            if (ct.IsCancellationRequested || sw.ElapsedMilliseconds > timeoutMs)
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                // After the kill, cancellation takes precedence: a cancelled token throws
                // OperationCanceledException, and only otherwise is the timeout text thrown as
                // TimeoutException.
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException(timeoutText);
            }
        }
        // The process has exited here, so both read tasks complete once the pipes close.
        return (outTask.Result, errTask.Result);
    }

    /// <summary>
    /// The script awaits WinRT operations through the AsTask overload that takes one
    /// IAsyncOperation. It decodes the image to a Bgra8 bitmap and tries the comma-separated tags
    /// in order, using the first supported one. It falls back to the user profile languages and
    /// exits with code 3 if neither yields an engine. Box values are cast to int before printing.
    /// </summary>
    const string Script = """
        $ErrorActionPreference = 'Stop'
        [Console]::OutputEncoding = [Text.Encoding]::UTF8
        Add-Type -AssemblyName System.Runtime.WindowsRuntime
        $asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
        function Await($op, [Type]$type) { $t = $asTask.MakeGenericMethod($type).Invoke($null, @($op)); $t.Wait(-1) | Out-Null; $t.Result }
        $null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
        $null = [Windows.Storage.Streams.IRandomAccessStream, Windows.Storage.Streams, ContentType = WindowsRuntime]
        $null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Graphics.Imaging, ContentType = WindowsRuntime]
        $null = [Windows.Graphics.Imaging.SoftwareBitmap, Windows.Graphics.Imaging, ContentType = WindowsRuntime]
        $null = [Windows.Globalization.Language, Windows.Globalization, ContentType = WindowsRuntime]
        $null = [Windows.Media.Ocr.OcrEngine, Windows.Media.Ocr, ContentType = WindowsRuntime]
        $file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($env:NORSAVIO_OCR_IN)) ([Windows.Storage.StorageFile])
        $stream = Await ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
        $decoder = Await ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
        $bitmap = Await ($decoder.GetSoftwareBitmapAsync([Windows.Graphics.Imaging.BitmapPixelFormat]::Bgra8, [Windows.Graphics.Imaging.BitmapAlphaMode]::Premultiplied)) ([Windows.Graphics.Imaging.SoftwareBitmap])
        $engine = $null
        foreach ($tag in $env:NORSAVIO_OCR_LANG.Split(',')) {
            $lang = [Windows.Globalization.Language]::new($tag)
            if ([Windows.Media.Ocr.OcrEngine]::IsLanguageSupported($lang)) { $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage($lang); break }
        }
        if ($null -eq $engine) { $engine = [Windows.Media.Ocr.OcrEngine]::TryCreateFromUserProfileLanguages() }
        if ($null -eq $engine) { [Console]::Error.WriteLine('no OCR language'); exit 3 }
        $result = Await ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
        foreach ($line in $result.Lines) {
            foreach ($w in $line.Words) {
                $r = $w.BoundingRect
                [Console]::Out.WriteLine(("{0}`t{1}`t{2}`t{3}`t{4}" -f [int]$r.X, [int]$r.Y, [int]$r.Width, [int]$r.Height, $w.Text))
            }
        }
        $stream.Dispose()
        """;

    /// <summary>Tesseract-Sprachcodes („deu“, „eng“, „deu+eng“) als BCP-47-Tags in Reihenfolge; die
    /// Windows-Erkennung nimmt die erste installierte Sprache.</summary>
    static string Tags(string lang) => string.Join(",", (lang ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(l => l switch { "deu" => "de-DE", "eng" => "en-US", "fra" => "fr-FR", "ita" => "it-IT", _ => l }));

    public static List<PdfTools.OcrWord> Recognize(string pngPath, string lang, CancellationToken ct)
    {
        var psi = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        // ArgumentList passes the whole script as one argument after -Command, so it needs no
        // manual quoting.
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", Script })
            psi.ArgumentList.Add(a);
        // Pfad und Sprache kommen über die Umgebung, damit nichts im Skript maskiert werden muss.
        psi.Environment["NORSAVIO_OCR_IN"] = Path.GetFullPath(pngPath);
        // Tags maps codes in order, so "deu+eng" becomes "de-DE,en-US". Unknown codes pass through
        // unchanged, and a null lang gives an empty string.
        psi.Environment["NORSAVIO_OCR_LANG"] = Tags(lang);
        Process? p;
        try { p = Process.Start(psi); }
        catch (Exception e) { throw new InvalidOperationException(L.T("Windows PowerShell konnte nicht gestartet werden."), e); }
        // Process.Start can return null when no new process was started, so this case gets the
        // same error as a failed start.
        if (p == null) throw new InvalidOperationException(L.T("Windows PowerShell konnte nicht gestartet werden."));
        using (p)
        {
            var (stdout, stderr) = WaitForHelper(p, TimeoutMs, L.T("Die Windows-Texterkennung hat zu lange gedauert."), ct);
            // A non-zero exit, such as 3 when no OCR language exists, reports the trimmed stderr
            // text after the localized message.
            if (p.ExitCode != 0)
                throw new InvalidOperationException(L.T("Die Windows-Texterkennung ist fehlgeschlagen.") + " " + stderr.Trim());
            var words = new List<PdfTools.OcrWord>();
            foreach (var line in stdout.Split('\n'))
            {
                // Splitting into at most five parts keeps any tabs inside the word text in f[4].
                // The trailing '\r' is removed first. For example, "12\t40\t55\t18\tName" gives
                // x=12, y=40, w=55, h=18 and the text "Name".
                var f = line.TrimEnd('\r').Split('\t', 5);
                if (f.Length < 5 || string.IsNullOrWhiteSpace(f[4])) continue;
                if (!int.TryParse(f[0], out int x) || !int.TryParse(f[1], out int y)
                    || !int.TryParse(f[2], out int w) || !int.TryParse(f[3], out int h)) continue;
                // Windows liefert keine Sicherheit je Wort; erkannte Wörter zählen als sicher.
                words.Add(new PdfTools.OcrWord(f[4], x, y, w, h, 100));
            }
            // The words come back in script output order, line by line and word by word. The list
            // is empty if nothing was recognized.
            return words;
        }
    }
}
