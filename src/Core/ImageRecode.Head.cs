/*
 * Helpers that turn a PDF image XObject's stored bytes into an SkiaSharp bitmap, or return null
 * when the image can't be read faithfully. Filters and StripAscii undo leading ASCIIHex/ASCII85
 * layers, Unfilter adds at most one Flate pass plus predictor undo, and ColorSpace reduces the
 * colour space to a Cs record. DefaultDecode checks that the samples need no remapping, and
 * FromSamples expands the decoded rows into Gray8 or RGBA pixels. A null anywhere along the way
 * means the caller leaves the image untouched.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Norsavio.Core;

public static partial class ImageRecode
{
    /// <summary>
    /// Indirect references are resolved here so callers can pattern-match on the direct object.
    /// </summary>
    private static PdfItem D(PdfItem i) => i is PdfReference r ? r.Value : i;

    /// <summary>
    /// An absent /Filter gives an empty list, a single name gives one entry, and an array gives its
    /// names in order; any non-name entry or other type gives null, which callers treat as
    /// unreadable.
    /// </summary>
    private static List<string>? Filters(PdfDictionary d)
    {
        var f = D(d.Elements["/Filter"]);
        if (f is null) return [];
        if (f is PdfName n) return [n.Value];
        if (f is PdfArray a)
        {
            var l = new List<string>();
            foreach (var e in a.Elements)
                if (D(e) is PdfName x) l.Add(x.Value); else return null;
            return l;
        }
        return null;
    }

    /// <summary>
    /// Falls back to def when the dictionary is null or the value is not an integer, so a missing
    /// DecodeParms reads as predictor 1.
    /// </summary>
    private static int Int(PdfDictionary d, string k, int def)
        => d is not null && D(d.Elements[k]) is PdfInteger i ? i.Value : def;

    /// <summary>
    /// Uses the zlib-wrapped format that FlateDecode streams carry.
    /// </summary>
    private static byte[]? Inflate(byte[] raw)
    {
        try
        {
            using var z = new System.IO.Compression.ZLibStream(
                new MemoryStream(raw), System.IO.Compression.CompressionMode.Decompress);
            var o = new MemoryStream(); z.CopyTo(o); return o.ToArray();
        }
        catch { return null; } // corrupt stream → leave image untouched
    }

    /// <summary>PNG/TIFF predictor undo. Bails on malformed shape sizes;
    /// all index math is bounded by the validated guards.</summary>
    private static byte[]? Unpredict(byte[] data, PdfDictionary? p)
    {
        int pred = Int(p, "/Predictor", 1);
        if (pred <= 1) return data;
        int colors = Int(p, "/Colors", 1), bpc = Int(p, "/BitsPerComponent", 8), cols = Int(p, "/Columns", 1);
        // Bytes per row, rounded up to whole bytes: 3 colours at 8 bits over 100 columns gives
        // 300, and 1 colour at 1 bit over 10 columns gives 2.
        int rb = (colors * bpc * cols + 7) / 8;
        // Byte distance to the same component of the previous pixel, floored at 1 so sub-byte
        // depths compare against the previous byte.
        int bpp = Math.Max(1, colors * bpc / 8);
        if (rb <= 0) return null;
        // Each byte adds the byte one pixel (colors bytes) to its left, and the wrap to byte gives
        // the modulo-256 sum; a trailing partial row is left as is.
        if (pred == 2) // TIFF horizontal differencing — 8-bit only
        {
            if (bpc != 8) return null;
            var t = (byte[])data.Clone();
            for (int row = 0; row + rb <= t.Length; row += rb)
                for (int i = colors; i < rb; i++) t[row + i] = (byte)(t[row + i] + t[row + i - colors]);
            return t;
        }
        // Predictor values 3 to 9 are not handled.
        if (pred < 10) return null;
        // Each PNG row carries one filter-type byte ahead of its data, so a 903-byte stream with
        // rb 300 gives 3 rows; a trailing partial row is dropped.
        int rows = data.Length / (rb + 1);
        var o = new byte[rows * rb];
        for (int row = 0; row < rows; row++)
        {
            int s = row * (rb + 1), d0 = row * rb;
            byte f = data[s++];
            for (int i = 0; i < rb; i++)
            {
                // Neighbours are read from already-decoded output and count as 0 outside the
                // image, as the PNG filters require.
                int left = i >= bpp ? o[d0 + i - bpp] : 0, up = row > 0 ? o[d0 - rb + i] : 0,
                    ul = row > 0 && i >= bpp ? o[d0 - rb + i - bpp] : 0, x = data[s + i];
                // Filter 3 floors the average; an unknown filter type copies the byte unchanged.
                o[d0 + i] = (byte)(f switch { 0 => x, 1 => x + left, 2 => x + up, 3 => x + ((left + up) >> 1), 4 => x + Paeth(left, up, ul), _ => x });
            }
        }
        return o;
    }

    /// <summary>
    /// Picks the neighbour closest to a+b-c, with ties going to a, then b: for a=10, b=20, c=15,
    /// v=15 gives pa=5, pb=5, pc=0, so c is returned.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int v = a + b - c, pa = Math.Abs(v - a), pb = Math.Abs(v - b), pc = Math.Abs(v - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// Each five characters in '!'..'u' form a base-85 number written as four big-endian bytes; '~'
    /// ends the data, bytes up to space are skipped, and 'z' at a group start stands for four zero
    /// bytes.
    /// </summary>
    private static byte[]? A85(byte[] s)
    {
        var o = new MemoryStream(); uint n = 0; int k = 0;
        for (int i = 0; i < s.Length; i++)
        {
            byte c = s[i];
            if (c == '~') break;
            if (c <= ' ') continue;
            if (c == 'z' && k == 0) { o.Write(new byte[4]); continue; }
            if (c < '!' || c > 'u') return null;
            n = n * 85u + (uint)(c - '!');
            if (++k == 5) { o.WriteByte((byte)(n >> 24)); o.WriteByte((byte)(n >> 16)); o.WriteByte((byte)(n >> 8)); o.WriteByte((byte)n); n = 0; k = 0; }
        }
        // A partial final group of k characters is padded with 'u' (84) and yields k-1 bytes, so
        // two leftover characters give one byte.
        if (k > 0) { for (int i = k; i < 5; i++) n = n * 85u + 84u; for (int i = 0; i < k - 1; i++) o.WriteByte((byte)(n >> (24 - 8 * i))); }
        return o.ToArray();
    }

    /// <summary>
    /// Any non-hex byte above space gives null, while whitespace and control bytes are skipped.
    /// </summary>
    private static byte[]? AHx(byte[] s)
    {
        var o = new MemoryStream(); int hi = -1;
        foreach (var c in s)
        {
            if (c == '>') break;
            int v = c is >= (byte)'0' and <= (byte)'9' ? c - '0' : c is >= (byte)'a' and <= (byte)'f' ? c - 'a' + 10 : c is >= (byte)'A' and <= (byte)'F' ? c - 'A' + 10 : -1;
            if (v < 0) { if (c > ' ') return null; continue; }
            if (hi < 0) hi = v; else { o.WriteByte((byte)(hi * 16 + v)); hi = -1; }
        }
        // An odd final digit is taken as the high nibble, so a trailing "A" becomes 0xA0.
        if (hi >= 0) o.WriteByte((byte)(hi * 16));
        return o.ToArray();
    }

    /// <summary>Strip leading ASCIIHex/ASCII85 filters.
    /// Returns (decoded, remaining filter list).</summary>
    private static (byte[]? Data, List<string> Remaining) StripAscii(byte[] raw, List<string> fl)
    {
        // Decoding stops at the first non-ASCII filter or as soon as a decode returns null.
        byte[]? cur = raw; int i = 0;
        for (; i < fl.Count && cur is not null; i++)
        {
            if (fl[i] is "/ASCII85Decode" or "/A85") cur = A85(cur);
            else if (fl[i] is "/ASCIIHexDecode" or "/AHx") cur = AHx(cur);
            else break;
        }
        return (cur, fl.GetRange(i, fl.Count - i));
    }

    // -------------------------------------------------- source → pixels ----

    private static byte[]? Unfilter(PdfDictionary d)
    {
        // Succeeds only for ASCII filters optionally followed by one Flate filter.
        var fl = Filters(d);
        if (fl is null || d.Stream is not { } ss) return null;
        var (cur, rest) = StripAscii(ss.Value, fl);
        if (cur is null) return null;
        if (rest.Count == 0) return cur;
        if (rest.Count == 1 && rest[0] is "/FlateDecode" or "/Fl")
        {
            var o = Inflate(cur); if (o is null) return null;
            // PDF Filter/DecodeParms are *parallel* arrays — never use parms[0]
            // once there are earlier filters, or per-image predictors vanish.
            var dpx = D(d.Elements["/DecodeParms"]) ?? D(d.Elements["/DP"]);
            if (dpx is PdfArray dpa && dpa.Elements.Count != fl.Count) return null; // malformed
            // The last DecodeParms entry belongs to the Flate filter; a null entry leaves dp null,
            // which reads as no predictor.
            var dp = dpx is PdfArray arr ? D(arr.Elements[fl.Count - 1]) as PdfDictionary : dpx as PdfDictionary;
            return Unpredict(o, dp);
        }
        return null; // LZW/RLE/CCITT — skip
    }

    /// <summary>
    /// Each char becomes one byte; a char above 255 can't be a raw byte, so null is returned.
    /// </summary>
    private static byte[]? Latin(string s)
    {
        var o = new byte[s.Length];
        for (int i = 0; i < s.Length; i++) { if (s[i] > 255) return null; o[i] = (byte)s[i]; }
        return o;
    }

    /// <summary>
    /// N is the component count of the stored samples (1 for Indexed), PalN the base component
    /// count, HiVal the highest valid index, and OutCs the space to write back after recoding.
    /// </summary>
    private record Cs(
        int N, byte[]? Palette, int PalN, int HiVal, PdfItem? OutCs);

    /// <summary>
    /// Only gray and RGB families are accepted, either as names, as ICCBased with /N of 1 or 3, or
    /// as CalGray and CalRGB, plus Indexed over one of those.
    /// </summary>
    private static Cs? ColorSpace(PdfItem item)
    {
        var o = D(item);
        if (o is PdfName n) return n.Value switch
        {
            "/DeviceGray" or "/G" => new Cs(1, null, 0, 0, item),
            "/DeviceRGB" or "/RGB" => new Cs(3, null, 0, 0, item),
            _ => null,
        };
        if (o is PdfArray ar && ar.Elements.Count >= 1 && D(ar.Elements[0]) is PdfName head)
            switch (head.Value)
            {
                case "/ICCBased":
                    if (ar.Elements.Count < 2 || D(ar.Elements[1]) is not PdfDictionary icc) return null;
                    int nn = Int(icc, "/N", 0);
                    return nn is 1 or 3 ? new Cs(nn, null, 0, 0, item) : null;
                case "/CalGray": return new Cs(1, null, 0, 0, item);
                case "/CalRGB": return new Cs(3, null, 0, 0, item);
                case "/Indexed" or "/I":
                    if (ar.Elements.Count < 4) return null;
                    var b = ColorSpace(ar.Elements[1]);
                    // Nested Indexed spaces are rejected.
                    if (b is null || b.Palette is not null) return null;
                    int hi = D(ar.Elements[2]) is PdfInteger hh ? hh.Value : -1;
                    if (hi < 0 || hi > 255) return null;
                    byte[]? pal = D(ar.Elements[3]) is PdfString ms ? Latin(ms.Value)
                        : D(ar.Elements[3]) is PdfDictionary ls && ls.Stream is not null ? Unfilter(ls) : null;
                    // The palette must hold (hi+1)*N bytes, so 256 RGB entries need 768; OutCs is
                    // the base space, because recoding expands indices to base colours.
                    return pal is null || pal.Length < (hi + 1) * b.N ? null : new Cs(1, pal, b.N, hi, b.OutCs);
            }
        return null;
    }

    private static bool DefaultDecode(PdfDictionary d, Cs cs, int bpc)
    {
        // A /Decode that is present but not an array makes the image ineligible.
        if (D(d.Elements["/Decode"]) is not PdfArray a) return d.Elements["/Decode"] is null;
        // For Indexed images the identity mapping is [0, 2^bpc-1], so bpc 4 needs [0 15].
        if (cs.Palette is not null) return a.Elements.Count == 2 && Number(a.Elements[0]) == 0 && Number(a.Elements[1]) == (1 << bpc) - 1;
        if (a.Elements.Count != 2 * cs.N) return false;
        for (int i = 0; i < cs.N; i++)
            if (Number(a.Elements[2 * i]) != 0 || Number(a.Elements[2 * i + 1]) != 1) return false;
        return true;
    }

    /// <summary>
    /// Source rows are byte-aligned; non-palette samples are assumed to be 8-bit, while palette
    /// indices may be packed below 8 bits, most significant first.
    /// </summary>
    private static SkiaSharp.SKBitmap? FromSamples(byte[] s, int w, int h, int bpc, Cs cs)
    {
        int n = cs.Palette is not null ? 1 : cs.N;
        // For example, 10 pixels of 4-bit indices give 40 bits, or 5 bytes per row.
        long rowBits = (long)w * n * bpc, rb = (rowBits + 7) / 8;
        if (w <= 0 || h <= 0 || s.Length < rb * h) return null;
        int outN = cs.Palette is not null ? cs.PalN : cs.N;
        var bmp = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(w, h,
            outN == 1 ? SkiaSharp.SKColorType.Gray8 : SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Opaque));
        // Skia's row stride can exceed the width times the bytes per pixel, so the output buffer
        // is laid out by stride.
        int stride = bmp.RowBytes;
        var px = new byte[(long)stride * h];
        int mask = (1 << bpc) - 1;
        for (int y = 0; y < h; y++)
        {
            long ro = y * rb; int dst = y * stride;
            for (int x = 0; x < w; x++)
            {
                if (cs.Palette is not null)
                {
                    int idx;
                    if (bpc == 8) idx = s[ro + x];
                    else { long bit = (long)x * bpc; idx = (s[ro + bit / 8] >> (8 - bpc - (int)(bit % 8))) & mask; }
                    // Indices past HiVal are clamped so the palette lookup stays inside the
                    // palette.
                    if (idx > cs.HiVal) idx = cs.HiVal;
                    if (outN == 1) px[dst + x] = cs.Palette[idx];
                    else { int p = idx * 3, q = dst + x * 4; px[q] = cs.Palette[p]; px[q + 1] = cs.Palette[p + 1]; px[q + 2] = cs.Palette[p + 2]; px[q + 3] = 255; }
                }
                else if (n == 1) px[dst + x] = s[ro + x];
                else { long q0 = ro + x * 3L; int q = dst + x * 4; px[q] = s[q0]; px[q + 1] = s[q0 + 1]; px[q + 2] = s[q0 + 2]; px[q + 3] = 255; }
            }
        }
        // The buffer is stride*h bytes, exactly the bitmap's pixel memory.
        System.Runtime.InteropServices.Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
        return bmp;
    }
}
