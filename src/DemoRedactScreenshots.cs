/*
 * Draws a fake payslip with SkiaSharp, recording an OCR-like word box for each drawn string, and
 * then renders three variants of the AI redaction preview dialog over it into PNG files. RunAsync
 * builds the image, the word list and one layout once, then shares them across three sequential
 * CaptureAsync calls that differ only in the fallback flag, the reason text, the manual boxes and
 * the manual mode. Each capture opens a non-modal dialog, waits for layout, renders the window to
 * a bitmap, saves it and closes it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Norsavio.Core;
using static Norsavio.Core.PdfTools;
using SkiaSharp;
using Rect = Avalonia.Rect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Norsavio
{
    /// <summary>
    /// Rendert Beispiel-Screenshots des KI-Schwärzungsdialogs in das angegebene Verzeichnis.
    /// </summary>
    internal static class DemoRedactScreenshots
    {
        /// <summary>
        /// The canvas size in pixels; the same values are passed to ImageRedactionLayout.Build, so
        /// the layout matches the bitmap coordinates.
        /// </summary>
        private const int W = 1000;
        private const int H = 1300;

        internal static async Task RunAsync(Window owner, string outDir)
        {
            // CreateDirectory does nothing if the directory already exists, so repeated runs
            // overwrite the three files.
            Directory.CreateDirectory(outDir);
            var (png, words) = DrawFakePayslip();
            var layout = ImageRedactionLayout.Build(W, H, words, null);

            // 1) Normalfall: Vorschläge auf dem "Lohnausweis".
            await CaptureAsync(owner, png, layout, fallback: false, reason: null, manual: null, manualMode: false,
                Path.Combine(outDir, "ki-redact-vorschau.png"));

            // 2) Manuelle Box-Zeichnung + Vorschlagsliste: zusätzliche Box aufziehen.
            var manualRect = new SKRectI(60, 1005, 520, 1080);
            // This manual box covers about the same area as the rounded frame drawn around the
            // handwriting imitation (62,1005 to 560,1080).
            await CaptureAsync(owner, png, layout, fallback: false, null, new[] { manualRect }, manualMode: true,
                Path.Combine(outDir, "ki-redact-manuelle-box.png"));

            // 3) Fallback-Hinweis bei wenigen sicheren Wörtern.
            await CaptureAsync(owner, png, layout, fallback: true,
                reason: "sehr wenige sichere Wörter (Handschrift)", manual: null, manualMode: false,
                Path.Combine(outDir, "ki-redact-fallback.png"));

            System.Console.WriteLine("Screenshots geschrieben: " + outDir);
        }

        private static async Task CaptureAsync(Window owner, byte[] png, ImageRedactionLayout layout,
            bool fallback, string? reason, IReadOnlyList<SKRectI>? manual, bool manualMode, string path)
        {
            // The size is fixed and resizing is off, so every screenshot has the same dimensions.
            var dialog = new AiRedactPreviewDialog
            {
                Width = 1180,
                Height = 820,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            dialog.SetupDemo(png, layout, fallback, reason, manual);
            dialog.SetManualMode(manualMode);

            // Nicht modal anzeigen, damit der UI-Thread weiterläuft.
            dialog.Show(owner);

            // Awaiting an empty action at Loaded priority lets the dispatcher run the pending
            // layout work of the newly shown window before the capture continues.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            await Task.Delay(350);
            // Scrolling the list is only needed when manual boxes were added, so the extra entries
            // are visible in the shot.
            if (manual is not null && manual.Count > 0)
            {
                dialog.ScrollListToEnd();
                await Task.Delay(150);
            }
            // Layout einmal erzwingen, falls noch kein Layout-Durchlauf stattgefunden hat.
            if (dialog.Content is Control root)
            {
                var size = root.Bounds.Size;
                // A root smaller than 10 px in either direction counts as not yet laid out, and it
                // is measured and arranged at a fixed 1180x780.
                if (size.Width < 10 || size.Height < 10)
                {
                    size = new Size(1180, 780);
                    root.Measure(size);
                    root.Arrange(new Rect(size));
                }
                var px = dialog.ClientSize;
                // ClientSize is in device-independent units; rendering at 96 DPI makes one unit
                // equal one pixel, so 1180x820 yields roughly a 1180x820 bitmap.
                var bmp = new RenderTargetBitmap(new PixelSize((int)Math.Round(px.Width), (int)Math.Round(px.Height)), new Vector(96, 96));
                bmp.Render(dialog);
                using (var fs = File.Create(path)) bmp.Save(fs);
            }

            // Closing after saving frees the dialog before the next variant is opened.
            dialog.Close();
        }

        // ── Gefälschter Lohnausweis ──────────────────────────────────────────

        private static (byte[] Png, List<OcrWord> Words) DrawFakePayslip()
        {
            var words = new List<OcrWord>();
            using var bmp = new SKBitmap(W, H, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var canvas = new SKCanvas(bmp);
            canvas.Clear(SKColors.White);

            var regular = SKTypeface.FromFamilyName("Inter") ?? SKTypeface.Default;
            var bold = SKTypeface.FromFamilyName("Inter", SKFontStyle.Bold) ?? regular;
            var italic = SKTypeface.FromFamilyName("Inter", SKFontStyle.Italic) ?? regular;
            using var rule = new SKPaint { Color = new SKColor(0xE5, 0xE7, 0xEB), StrokeWidth = 2, IsAntialias = true, Style = SKPaintStyle.Stroke };

            // The shared y is the text baseline for the current row; the local Field function
            // reads and advances it.
            float y;

            Draw("LOHNAUSWEIS 2026", 70, 92, 27, bold, 0.98);
            Draw("Musterfirma GmbH", 70, 126, 12, regular, 0.98);
            Draw("Werkstrasse 1, 9000 Idlikon", 210, 126, 12, regular, 0.98);
            canvas.DrawLine(70, 146, 930, 146, rule);

            y = 188;
            void Field(string label, string value)
            {
                Draw(label, 70, y, 13, regular, 0.98);
                Draw(value, 300, y, 13, regular, 0.97);
                // Each field row moves the baseline by 42, so the twelve fields starting at 188
                // leave y at 692 and the next rule is drawn at 694.
                y += 42;
            }

            Field("Name", "Mira Feldweg");
            Field("Adresse", "Fichtenweg 14, 9000 Idlikon");
            Field("Geburtsdatum", "14.03.1987");
            Field("Geschlecht", "weiblich");
            Field("AHV-Nummer", "756.1111.2222.39");
            Field("Steuer-ID", "12 345 678 900");
            Field("Versicherungs-Nr.", "INS-88421");
            Field("Personal-Nr.", "P-10492");
            Field("Kunden-Nr.", "K-77301");
            Field("Telefon", "+41 44 012 34 56");
            Field("E-Mail", "mira.feldweg@example.ch");
            Field("IBAN", "CH93 0076 2011 6238 5295 7");

            canvas.DrawLine(70, y + 2, 930, y + 2, rule);
            y += 34;
            Draw("Bezüge (bleiben sichtbar)", 70, y, 12, bold, 0.98);
            y += 32;
            Draw("Bruttolohn", 70, y, 12.5f, regular, 0.98);
            Draw("CHF 9'800.00", 300, y, 12.5f, regular, 0.98);
            y += 30;
            Draw("Quellensteuer (QSt)", 70, y, 12.5f, regular, 0.98);
            Draw("CHF 4'230.50", 300, y, 12.5f, regular, 0.98);

            // Handschrift-Imitation: kursiv, niedrige Konfidenz.
            Draw("Bitte Rückruf – 3 Tage", 70, 1058, 22, italic, 0.42);
            // This hint is drawn directly on the canvas and not through Draw, so it adds no entry
            // to the word list.
            using (var hint = new SKPaint { Color = new SKColor(0x6B, 0x72, 0x80), TextSize = 11, Typeface = regular, IsAntialias = true })
                canvas.DrawText("Unleserlich? Bitte selbst prüfen – wird nicht automatisch erfasst.", 70, 1112, hint);

            using (var border = new SKPaint { Color = new SKColor(0xD1, 0xD5, 0xDB), StrokeWidth = 1.4f, IsAntialias = true, Style = SKPaintStyle.Stroke })
                canvas.DrawRoundRect(new SKRect(62, 1005, 560, 1080), 8, 8, border);

            void Draw(string text, float x, float y, float size, SKTypeface face, double conf = 0.98, float? maxWidth = null)
            {
                using var p = new SKPaint { Color = SKColors.Black, TextSize = size, Typeface = face, IsAntialias = true };
                canvas.DrawText(text, x, y, p);
                // No call here passes maxWidth, so the box width is always the measured text
                // width.
                var w = maxWidth ?? p.MeasureText(text);
                // The box top is placed 0.82 × size above the baseline and its height is 1.18 ×
                // size. For example, size 13 at y 188 gives top 177 and height 16, and a
                // confidence of 0.98 becomes 98. Width and height are never smaller than 1.
                words.Add(new OcrWord(text, (int)x, (int)(y - size * 0.82), Math.Max(1, (int)Math.Ceiling(w)), Math.Max(1, (int)Math.Ceiling(size * 1.18)), conf * 100));
            }

            using var img = SKImage.FromBitmap(bmp);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            // The PNG bytes are copied out before data, img and bmp are disposed at the end of the
            // method.
            return (data.ToArray(), words);
        }
    }
}
