/*
 * Finds sensitive text in a page image from word boxes, turns each hit into a pixel rectangle and
 * can paint those rectangles black. Build lays the OCR words out into one text with lines and runs
 * the pseudonymizer over it. It then maps each hit's character range back onto the boxes of the
 * covered words. Text-layer words go through the same steps and add only detections that neither
 * repeat an existing text nor overlap its box. InkRatio samples the image for dark pixels and
 * feeds ShouldBlockOcrSend. RenderRedacted takes the final boxes and returns a new PNG.
 */
using static Norsavio.Core.PdfTools;
using SkiaSharp;
using System.Text;

namespace Norsavio.Core
{
    public sealed class ImageRedactionLayout
    {
        /// <summary>
        /// Lines are separated by newlines and words by single spaces; hit offsets refer to this
        /// text.
        /// </summary>
        public string Text { get; set; } = "";
        public List<RedactionDetection> Detections { get; } = new();

        public int Width { get; private init; }
        public int Height { get; private init; }
        /// <summary>Textlauf mit Wort-Boxen aus OCR-Woertern, ergaenzt um Funde aus dem PDF-Textlayer.</summary>
        public static ImageRedactionLayout Build(int width, int height, IReadOnlyList<OcrWord> ocrWords,
            IReadOnlyList<OcrWord>? textLayerWords = null)
        {
            // Null OCR input is treated as no words.
            var layout = BuildFromWords(width, height, ocrWords ?? Array.Empty<OcrWord>());
            if (textLayerWords != null && textLayerWords.Count > 0)
            {
                var pdf = BuildFromWords(width, height, textLayerWords);
                // A text-layer detection is added only if no detection so far has the same text,
                // ignoring case, and none covers more than 30 percent of the smaller box.
                foreach (var d in pdf.Detections)
                    if (!layout.Detections.Any(p => p.Original.Equals(d.Original, StringComparison.OrdinalIgnoreCase)
                                                    || OverlapRatio(p.Box, d.Box) > 0.3))
                    {
                        layout.Detections.Add(d);
                        layout.Text += "\n" + pdf.Text;
                    }
            }
            // Sorting by top edge puts detections in reading order from top to bottom.
            layout.Detections.Sort((a, b) => a.Box.Top.CompareTo(b.Box.Top));
            return layout;
        }

        private static ImageRedactionLayout BuildFromWords(int width, int height, IReadOnlyList<OcrWord> words)
        {
            var layout = new ImageRedactionLayout { Width = width, Height = height };
            // Words with blank text or zero size are dropped; ordering by top means each line is
            // started by its topmost word.
            var ordered = words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.W > 0 && w.H > 0)
                               .OrderBy(w => w.T).ThenBy(w => w.L).ToList();
            if (ordered.Count == 0) return layout;
            const double lineTolerance = 0.6;
            var lines = new List<List<OcrWord>>();
            foreach (var w in ordered)
            {
                double cy = w.T + w.H / 2.0;
                List<OcrWord>? found = null;
                foreach (var line in lines)
                {
                    double refCy = line[0].T + line[0].H / 2.0;
                    // A word joins the first line whose first word's centre lies within 0.6 of the
                    // taller height; two 20-pixel words may have centres up to 12 pixels apart.
                    if (Math.Abs(cy - refCy) <= Math.Max(w.H, line[0].H) * lineTolerance) { found = line; break; }
                }
                if (found == null) lines.Add(new List<OcrWord> { w });
                else found.Add(w);
            }
            var sb = new StringBuilder();
            var slots = new List<(int s, int e, OcrWord w)>();
            foreach (var line in lines)
            {
                line.Sort((a, b) => a.L.CompareTo(b.L));
                if (sb.Length > 0) sb.Append('\n');
                foreach (var w in line)
                {
                    // A space separates words within a line, but none follows a newline.
                    if (sb.Length > 0 && sb[^1] != '\n') sb.Append(' ');
                    int s = sb.Length; sb.Append(w.Text);
                    // Each slot is the half-open range of the word in Text; "Tel" then "012" give
                    // (0,3) and (4,7).
                    slots.Add((s, sb.Length, w));
                }
            }
            layout.Text = sb.ToString();
            foreach (var hit in KiFilter.Pseudonymizer.Pseudonymize(layout.Text).Hits)
            {
                // A word belongs to a hit when their half-open ranges overlap.
                var matched = slots.Where(s => s.s < hit.End && hit.Start < s.e).Select(s => s.w).ToList();
                // Woerter ausserhalb des Offset-Bereichs nachholen, wenn ihr Text zum Fund passt.
                foreach (var s in slots)
                    if (!matched.Contains(s.w) && WordPartiallyMatches(s.w.Text, hit.Original))
                        matched.Add(s.w);
                if (matched.Count == 0) continue;
                // The box is the union of the matched words, grown by 4 pixels and clipped to the
                // image. A word at L=10, T=2, W=50, H=20 gives (6,0,64,26).
                int x0 = matched.Min(b => b.L), y0 = matched.Min(b => b.T), x1 = matched.Max(b => b.L + b.W), y1 = matched.Max(b => b.T + b.H);
                var box = new SKRectI(Math.Max(0, x0 - 4), Math.Max(0, y0 - 4), Math.Min(width, x1 + 4), Math.Min(height, y1 + 4));
                if (box.Width <= 0 || box.Height <= 0) continue;
                // A hit with exactly the same text whose box overlaps an existing one by more than
                // half is dropped.
                if (layout.Detections.Any(d => d.Original.Equals(hit.Original, StringComparison.Ordinal)
                    && OverlapRatio(d.Box, box) > 0.5)) continue;
                layout.Detections.Add(new RedactionDetection { Original = hit.Original, Placeholder = hit.Placeholder,
                    Category = hit.Category, Box = box });
            }
            return layout;
        }
        /// <summary>Vergleicht das Wort mit dem Fund, auch ueber den Kern aus Buchstaben und Ziffern.
        /// Hilft bei Tesseract-Falschsplits "012- 724-..." und "-26. 10. 1983", die PER-WORT-Vergleich
        /// nie erfasst. Nur setzen wenn der Kern dem Original-Fund tatsaechlich aehnelt.</summary>
        private static bool WordPartiallyMatches(string word, string original)
        {
            static string Core(string s) => new(s.Where(char.IsLetterOrDigit).ToArray());
            if (string.IsNullOrWhiteSpace(word) || string.IsNullOrWhiteSpace(original)) return false;
            var a = KiFilter.PrivacyNormalizer.Fold(word.Trim());
            var b = KiFilter.PrivacyNormalizer.Fold(original.Trim());
            // A word inside the hit counts only from 4 characters; a hit inside the word counts
            // from 3.
            if (a.Length < 3 || b.Length < 3) return false;
            if (b.Contains(a, StringComparison.OrdinalIgnoreCase) && a.Length >= 4) return true;
            if (a.Contains(b, StringComparison.OrdinalIgnoreCase)) return true;
            // Core keeps only letters and digits. Words and hits differing just in hyphens, dots
            // or spaces can still match once both cores reach 5 characters.
            var ca = Core(a); var cb = Core(b);
            if (ca.Length >= 5 && cb.Length >= 5)
                return cb.Contains(ca, StringComparison.OrdinalIgnoreCase)
                    || ca.Contains(cb, StringComparison.OrdinalIgnoreCase);
            return false;
        }
        /// <summary>
        /// Intersection area divided by the smaller box's area. A 10x10 box sharing a 5x10 strip
        /// with a 20x20 box gives 50/100 = 0.5; touching or disjoint boxes give 0.
        /// </summary>
        private static double OverlapRatio(SKRectI a, SKRectI b)
        {
            int iw = Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left));
            int ih = Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));
            if (iw <= 0 || ih <= 0) return 0;
            double inter = (double)iw * ih;
            double smaller = Math.Min((double)a.Width * a.Height, (double)b.Width * b.Height);
            return smaller <= 0 ? 0 : inter / smaller;
        }
        /// <summary>Zeichnet schwarze Balken ueber die Erkennungsboxen und liefert das Bild als PNG.</summary>
        public static byte[] RenderRedacted(byte[] png, IEnumerable<SKRectI> boxes)
        {
            // An unreadable image throws instead of returning any bytes.
            using var bitmap = SKBitmap.Decode(png) ?? throw new InvalidOperationException("Seitenbild konnte nicht gelesen werden.");
            using var canvas = new SKCanvas(bitmap);
            using var paint = new SKPaint { Color = SKColors.Black, Style = SKPaintStyle.Fill, IsAntialias = false };
            foreach (var b in boxes)
            {
                // Each box is clipped to the bitmap; a box wholly outside ends up with zero size
                // and is skipped.
                var f = SKRect.Create(Math.Max(0, b.Left), Math.Max(0, b.Top), Math.Max(0, Math.Min(bitmap.Width, b.Right) - Math.Max(0, b.Left)), Math.Max(0, Math.Min(bitmap.Height, b.Bottom) - Math.Max(0, b.Top)));
                if (f.Width > 0 && f.Height > 0) canvas.DrawRect(f, paint);
            }
            canvas.Flush();
            using var img = SKImage.FromBitmap(bitmap);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
        public static bool ShouldBlockOcrSend(byte[] png, ImageRedactionLayout? layout, out string reason)
        {
            reason = "";
            // Ohne Schwaerzung aber mit sichtbarem Text soll das Bild gar nicht gesendet werden.
            if ((layout?.Detections?.Count ?? 0) == 0 && InkRatio(png) >= 0.001)
            {
                reason = "Keine Schwärzungsboxen, die Seite enthält aber sichtbaren Text. Es wird nichts gesendet.";
                return true;
            }
            return false;
        }
        /// <summary>
        /// True only for a non-null layout with at least one detection.
        /// </summary>
        public static bool HasRedactionBoxes(ImageRedactionLayout? layout)
            => layout?.Detections is { Count: > 0 };
        /// <summary>
        /// Samples every fourth pixel in each direction, so a 100x100 image gives 625 samples. It
        /// returns the share whose luminance 0.299R+0.587G+0.114B is below 92 percent of white; an
        /// unreadable or empty image yields 0.
        /// </summary>
        public static double InkRatio(byte[] png)
        {
            using var bitmap = SKBitmap.Decode(png);
            if (bitmap is null || bitmap.Width == 0 || bitmap.Height == 0) return 0;
            long dark = 0, total = 0;
            for (int y = 0; y < bitmap.Height; y += 4)
                for (int x = 0; x < bitmap.Width; x += 4)
                {
                    var c = bitmap.GetPixel(x, y);
                    double value = 0.299 * c.Red + 0.587 * c.Green + 0.114 * c.Blue;
                    if (value / 255.0 < 0.92) dark++;
                    total++;
                }
            return total == 0 ? 0 : dark / (double)total;
        }
    }
}
