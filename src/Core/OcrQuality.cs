using static Norsavio.Core.PdfTools;

namespace Norsavio.Core
{
    // Wann eine Seite fuer die Texterkennung zu schwer lesbar ist.
    public static class OcrQuality
    {
        /// <summary>
        /// Below this ink ratio a page counts as empty and is never rated difficult, even with no
        /// words.
        /// </summary>
        public const double MinimumInkRatio = 0.002;   // leere Seiten uebergehen
        public const int MinimumWordCount = 5;         // zu wenig Ertrag trotz sichtbarem Inhalt
        public const double MedianConfidenceThreshold = 60.0;
        public const double LowConfidenceThreshold = 40.0;
        public const double LowConfidenceShareThreshold = 0.30;

        /// <summary>
        /// true wenn die Seite mit sichtbarem Inhalt nur geringen OCR-Ertrag bringt,
        /// also schwer lesbar ist. Reason nennt den Grund.
        /// </summary>
        public static bool IsDifficult(byte[] png, IReadOnlyList<OcrWord> words, out string reason)
        {
            reason = "";
            // The empty-page check runs first, so an empty page with few words is not flagged.
            if (ImageRedactionLayout.InkRatio(png) < MinimumInkRatio) return false;
            if (words.Count < MinimumWordCount) { reason = "sehr wenige Wörter"; return true; }

            var confs = words.Select(w => w.Conf).OrderBy(c => c).ToList();
            // The upper middle element is taken for even counts; at least 5 words are guaranteed
            // here.
            double median = confs[confs.Count / 2];
            // Share of words under 40 confidence; e.g. 3 of 8 words gives 0.375, which is above
            // the 0.30 limit.
            double low = (double)confs.Count(c => c < LowConfidenceThreshold) / confs.Count;

            if (median < MedianConfidenceThreshold) { reason = $"mittlere Konfidenz {median:0}"; return true; }
            if (low > LowConfidenceShareThreshold) { reason = $"{low:P0} der Wörter unter {LowConfidenceThreshold:0} Konfidenz"; return true; }
            return false;
        }
    }
}
