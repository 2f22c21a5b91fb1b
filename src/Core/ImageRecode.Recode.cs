/*
 * Replaces eligible PDF images with JPEG streams in place and returns how many were replaced.
 * Recompress first collects every object used as another image's /SMask or /Mask. It then runs
 * Process on each remaining image. Process decodes through the helpers in ImageRecode.Head.cs,
 * scales the image down to maxPx, encodes it, and rewrites the stream and dictionary only when the
 * JPEG beats a size threshold.
 */
using PdfSharp.Pdf;

namespace Norsavio.Core;

public static partial class ImageRecode
{
    // ----------------------------------------------------------- recode ----

    /// <summary>Re-encode every eligible image as baseline JPEG in place.
    /// Every doubtful case short-circuits before touching the stream.</summary>
    public static int Recompress(PdfDocument d, int maxPx, int jpegQuality)
    {
        // An image is any stream dictionary whose /Subtype is /Image.
        bool IsImage(PdfObject o) => o is PdfDictionary p && p.Stream is not null
            && D(p.Elements["/Subtype"]) is PdfName sub && sub.Value == "/Image";

        var objects = d.Internals.GetAllObjects();

        // ---- pass 1: never touch an object that any image uses as its
        // mask. Multi-use SMasks (incl. ones shared between two images)
        // genuinely exist; a per-image membership predicate misses the
        // second owner and recodes the still-referenced mask.
        var protectedObjs = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        foreach (var o in objects)
            if (IsImage(o))
                foreach (var k in new[] { "/SMask", "/Mask" })
                    if (D(((PdfDictionary)o).Elements[k]) is PdfDictionary m)
                        protectedObjs.Add(m);

        // ---- pass 2: per-image work behind a catch ----
        int count = 0;
        foreach (var o in objects)
        {
            if (!IsImage(o) || protectedObjs.Contains(o)) continue;
            {
                // An exception in one image is swallowed so the others still get processed; only a
                // true result is counted.
                try { if (Process((PdfDictionary)o, maxPx, jpegQuality)) count++; } catch { }
            }
        }
        return count;
    }

    /// <summary>
    /// Returns true only after the stream and dictionary have been rewritten.
    /// </summary>
    private static bool Process(PdfDictionary dict, int maxPx, int q)
    {
        var e = dict.Elements;
        // Images carrying any mask key are skipped even if its value is null, since the recoded
        // JPEG would carry no matching transparency.
        if (e.ContainsKey("/SMask") || e.ContainsKey("/Mask") || e.ContainsKey("/SMaskInData"))
            return false;
        if (D(e["/ImageMask"]) is PdfBoolean im && im.Value) return false;

        var fl = Filters(dict); if (fl is null) return false;
        var cs = ColorSpace(e["/ColorSpace"]); if (cs is null) return false;
        // A missing /Width or /Height reads as 0, which FromSamples rejects.
        int bpc = Int(dict, "/BitsPerComponent", 8);
        int w = Int(dict, "/Width", 0), h = Int(dict, "/Height", 0);
        // /Decode is removed on rewrite, so only identity mappings keep the same look.
        if (!DefaultDecode(dict, cs, bpc)) return false;
        var raw = dict.Stream!.Value;

        // ---- decode: either a DCT stream or raw rows. Leading ASCII
        // filters are decoded first. ----
        var (dec0, rest0) = StripAscii(raw, fl!);
        if (dec0 is null) return false;
        SkiaSharp.SKBitmap? src;
        bool fromSamples;
        // A DCT source is decoded as a whole by Skia rather than through Unfilter.
        if (rest0.Count == 1 && (rest0[0] == "/DCTDecode" || rest0[0] == "/DCT"))
        {
            if (cs.Palette is not null || bpc != 8) return false;
            // A /ColorTransform entry makes the JPEG's stored colour handling unclear, so the
            // image is left alone.
            if (D(e["/DecodeParms"]) is PdfDictionary parms && parms.Elements.ContainsKey("/ColorTransform"))
                return false;
            src = SkiaSharp.SKBitmap.Decode(dec0);
            fromSamples = false;
            // If Skia's grayscale result disagrees with the colour space's component count, the
            // bitmap is converted so the output matches it.
            if (src is not null && (cs.N == 1) != (src.ColorType == SkiaSharp.SKColorType.Gray8))
            {
                var conv = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(src.Width, src.Height,
                    cs.N == 1 ? SkiaSharp.SKColorType.Gray8 : SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque));
                if (!src.CopyTo(conv, conv.ColorType)) { conv.Dispose(); src.Dispose(); return false; }
                src.Dispose(); src = conv;
            }
        }
        else
        {
            if (rest0.Count != 0 && !(rest0.Count == 1 && (rest0[0] is "/FlateDecode" or "/Fl")))
                return false;
            // Indexed images accept 2-, 4- or 8-bit indices; direct colour must be 8 bits per
            // component.
            if (cs.Palette is not null ? bpc is not (2 or 4 or 8) : bpc != 8) return false;
            // Unfilter decodes the stream again from its stored bytes, including the ASCII layers.
            if (Unfilter(dict) is not { } pixels0) return false;
            src = FromSamples(pixels0, w, h, bpc, cs);
            fromSamples = true;
        }

        // ---- recode: downscale so the longer side fits maxPx, then
        // encode as JPEG and keep it only if it is smaller ----
        if (src is null) return false;
        try
        {
            int outN = src.ColorType == SkiaSharp.SKColorType.Gray8 ? 1 : 3;
            // With maxPx 1000, a 4000x3000 image gets scale 0.25 and becomes 1000x750; smaller
            // images keep scale 1, and each side is clamped to at least 1 pixel.
            double scale = Math.Min(1, (double)maxPx / Math.Max(src.Width, src.Height));
            var resized = scale < 1
                ? src.Resize(new SkiaSharp.SKImageInfo(
                    Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale)),
                    src.ColorType, SkiaSharp.SKAlphaType.Opaque),
                    new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear, SkiaSharp.SKMipmapMode.Linear)) ?? src
                : src;
            try
            {
                using var enc = resized.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, q);
                if (enc is null) return false;
                var jpg = enc.ToArray();
                // A stream rebuilt from raw samples must shrink by at least 30%, so 100000 stored
                // bytes need a JPEG under 70000; a DCT source only has to get smaller.
                double gain = fromSamples ? 0.7 : 1.0;
                if (jpg.Length >= raw.Length * gain) return false;

                dict.Stream!.Value = jpg;
                e["/Filter"] = new PdfName("/DCTDecode");
                e.Remove("/DecodeParms"); e.Remove("/DP"); e.Remove("/Decode");
                e["/Width"] = new PdfInteger(resized.Width);
                e["/Height"] = new PdfInteger(resized.Height);
                e["/BitsPerComponent"] = new PdfInteger(8);
                e["/Length"] = new PdfInteger(jpg.Length);
                int outCsN = cs.Palette is not null ? cs.PalN : cs.N;
                // The original space, such as an ICC profile or an Indexed base, is kept when its
                // component count matches the encoded pixels; otherwise the matching device space
                // is used.
                e["/ColorSpace"] = cs.OutCs is not null && outCsN == outN
                    ? cs.OutCs : new PdfName(outN == 1 ? "/DeviceGray" : "/DeviceRGB");
                return true;
            }
            finally { if (!ReferenceEquals(resized, src)) resized.Dispose(); }
        }
        finally { src?.Dispose(); }
    }

    /// <summary>
    /// Anything other than an integer or real gives NaN, which fails every equality check in
    /// DefaultDecode.
    /// </summary>
    internal static double Number(PdfItem x) =>
        D(x) is PdfInteger i ? i.Value : D(x) is PdfReal r ? r.Value : double.NaN;
}
