/*
 * Lists printers and reads paper geometry from the Windows print spooler, and prints PDF pages as
 * raster bitmaps into a GDI printer device context. Each printer's settings are cached as a raw
 * DEVMODE byte buffer in _devModes: DevMode fills the cache on first use and ShowSettings replaces
 * it with the user's edits. PreparedDevMode clones that buffer and patches orientation, duplex and
 * copies into an unmanaged copy, which Paper and Print pass to CreateICW or CreateDCW and then
 * free. Print renders each requested page through PdfEngine, places it with PrintLayout.Fit and
 * draws it with StretchDIBits.
 */
using System.Runtime.InteropServices;
using System.Text;
using Norsavio.Core;

namespace Norsavio;

/// <summary>Druck unter Windows: Drucker und Papiermaße über die Druckerwarteschlange,
/// die Seiten als Rasterbild per StretchDIBits in den GDI-Device-Context.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class Printing : IPrintBackend
{
    /// <summary>
    /// Field order matches the Win32 bitmap header, because the struct is passed by reference to
    /// StretchDIBits; the fields left at zero (such as biCompression and biSizeImage) describe an
    /// uncompressed image.
    /// </summary>
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO { public int cbSize; public string lpszDocName, lpszOutput, lpszDatatype; public int fwType; }
    /// <summary>
    /// Read straight out of the EnumPrintersW buffer, with entries spaced Marshal.SizeOf of this
    /// struct apart; the two name fields are native UTF-16 string pointers.
    /// </summary>
    private struct PRINTER_INFO_4 { public nint pPrinterName, pServerName; public uint Attributes; }

    private const int HORZRES = 8, VERTRES = 10, LOGPIXELSX = 88, LOGPIXELSY = 90,
        PHYSICALWIDTH = 110, PHYSICALHEIGHT = 111, PHYSICALOFFSETX = 112, PHYSICALOFFSETY = 113;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateDCW(string driver, string device, string output, nint devMode);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern nint CreateICW(string driver, string device, string output, nint devMode);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] private static extern int StartDocW(nint hdc, ref DOCINFO di);
    [DllImport("gdi32.dll")] private static extern int StartPage(nint hdc);
    [DllImport("gdi32.dll")] private static extern int EndPage(nint hdc);
    [DllImport("gdi32.dll")] private static extern int EndDoc(nint hdc);
    [DllImport("gdi32.dll")] private static extern int AbortDoc(nint hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(nint hdc, int idx);
    [DllImport("gdi32.dll")] private static extern int SetStretchBltMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    private static extern int StretchDIBits(nint hdc, int x, int y, int w, int h, int sx, int sy, int sw, int sh,
        byte[] bits, ref BITMAPINFOHEADER bmi, uint usage, uint rop);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintersW(int flags, string? name, int level, nint buf, int cb, out int needed, out int returned);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinterW(StringBuilder? buf, ref int size);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string name, out nint h, nint defaults);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(nint h);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DocumentPropertiesW(nint hwnd, nint hPrinter, string name, nint outDm, nint inDm, int mode);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int DeviceCapabilitiesW(string device, string? port, int cap, nint output, nint devMode);
    private const int DM_OUT_BUFFER = 2, DM_IN_PROMPT = 4, DM_IN_BUFFER = 8, IDOK = 1;
    private const int DC_DUPLEX = 7;
    /// <summary>
    /// Byte offsets into the cached DEVMODE buffer where PreparedDevMode patches values; the DM_*
    /// masks are OR-ed into the field word at OFF_FIELDS so the driver honours each patched value.
    /// </summary>
    private const int OFF_FIELDS = 72, OFF_ORIENTATION = 76, OFF_COPIES = 86, OFF_DUPLEX = 94;
    private const int DM_ORIENTATION = 0x1, DM_COPIES = 0x100, DM_DUPLEX = 0x1000;

    /// <summary>
    /// Keyed by printer name; holds the raw DEVMODE bytes from the driver or from the settings
    /// dialog, and is never written to directly by printing.
    /// </summary>
    private readonly Dictionary<string, byte[]> _devModes = new();

    public string NoPrinterText => "Es ist kein Drucker eingerichtet. Bitte in den Windows-Einstellungen unter „Bluetooth und Geräte › Drucker und Scanner“ einen Drucker hinzufügen.";
    public bool HasSettingsDialog => true;
    public bool HasSystemDialog => false;
    public Task ShowSystemDialog(byte[] pdf, string docName) => Task.CompletedTask;

    public List<string> Printers()
    {
        var list = new List<string>();
        // First call with a zero-size buffer only reports the needed byte count; if that is zero
        // or less, the empty list is returned.
        EnumPrintersW(6, null, 4, 0, 0, out int needed, out _);
        if (needed <= 0) return list;
        var p = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrintersW(6, null, 4, p, needed, out _, out int ret)) return list;
            int sz = Marshal.SizeOf<PRINTER_INFO_4>();
            for (int i = 0; i < ret; i++)
            {
                var info = Marshal.PtrToStructure<PRINTER_INFO_4>(p + i * sz);
                var name = Marshal.PtrToStringUni(info.pPrinterName);
                // Empty names and duplicate entries are skipped.
                if (!string.IsNullOrEmpty(name) && !list.Contains(name)) list.Add(name);
            }
        }
        finally { Marshal.FreeHGlobal(p); }
        // Sorted case-insensitively in the current culture.
        list.Sort(StringComparer.CurrentCultureIgnoreCase);
        // A printer called "Norsavio" is moved to the end of the sorted list.
        if (list.Remove("Norsavio")) list.Add("Norsavio");
        return list;
    }

    public string? DefaultPrinter()
    {
        int size = 0;
        // Two-call pattern: the first call returns the required length in characters, including
        // the terminator, which sizes the StringBuilder for the second call.
        GetDefaultPrinterW(null, ref size);
        if (size <= 0) return null;
        var sb = new StringBuilder(size);
        return GetDefaultPrinterW(sb, ref size) ? sb.ToString() : null;
    }

    private byte[]? DevMode(string printer, nint hwnd = 0)
    {
        // A cached buffer wins, so settings chosen earlier in ShowSettings are reused for every
        // later job.
        if (_devModes.TryGetValue(printer, out var have)) return have;
        if (!OpenPrinterW(printer, out nint h, 0)) return null;
        try
        {
            // Mode 0 with no buffers asks the driver only for the size of its DEVMODE.
            int size = DocumentPropertiesW(hwnd, h, printer, 0, 0, 0);
            if (size <= 0) return null;
            nint p = Marshal.AllocHGlobal(size);
            try
            {
                // The driver's current defaults are copied out, then kept as a managed array so
                // the native handle and memory can be released at once.
                if (DocumentPropertiesW(hwnd, h, printer, p, 0, DM_OUT_BUFFER) < 0) return null;
                var buf = new byte[size];
                Marshal.Copy(p, buf, 0, size);
                _devModes[printer] = buf;
                return buf;
            }
            finally { Marshal.FreeHGlobal(p); }
        }
        finally { ClosePrinter(h); }
    }

    /// <summary>
    /// Returns an unmanaged copy that the caller must free with FreeHGlobal, or 0 when no DEVMODE
    /// is available, in which case the DC is created with driver defaults.
    /// </summary>
    private nint PreparedDevMode(string printer, PrintOrientation o, bool? duplex)
    {
        var dm = DevMode(printer);
        if (dm == null) return 0;
        // Cloned so that patching leaves the cached settings untouched.
        var buf = (byte[])dm.Clone();
        int fields = BitConverter.ToInt32(buf, OFF_FIELDS);
        switch (o)
        {
            // Auto keeps whatever orientation the driver settings already hold; Landscape writes
            // 2, and every other value writes 1.
            case PrintOrientation.Auto: break;
            case PrintOrientation.Landscape: BitConverter.GetBytes((short)2).CopyTo(buf, OFF_ORIENTATION); fields |= DM_ORIENTATION; break;
            default: BitConverter.GetBytes((short)1).CopyTo(buf, OFF_ORIENTATION); fields |= DM_ORIENTATION; break;
        }
        if (duplex.HasValue)
        {
            // Writes 2 for two-sided and 1 for one-sided; a null duplex leaves the driver's value
            // and mask bit unchanged.
            BitConverter.GetBytes((short)(duplex.Value ? 2 : 1)).CopyTo(buf, OFF_DUPLEX);
            fields |= DM_DUPLEX;
        }
        // Immer eine Kopie je Auftrag; die Anzahl steuert die eigene Schleife.
        BitConverter.GetBytes((short)1).CopyTo(buf, OFF_COPIES);
        fields |= DM_COPIES;
        BitConverter.GetBytes(fields).CopyTo(buf, OFF_FIELDS);
        nint ptr = Marshal.AllocHGlobal(buf.Length);
        Marshal.Copy(buf, 0, ptr, buf.Length);
        return ptr;
    }

    /// <summary>
    /// Sizes are in millimetres: device units divided by dots per inch times 25.4. For example,
    /// PHYSICALWIDTH 4960 at 600 dpi gives 4960 / 600 * 25.4 ≈ 210 mm.
    /// </summary>
    public PaperInfo Paper(string printer, PrintOrientation o)
    {
        nint dm = PreparedDevMode(printer, o, null);
        try
        {
            // An information context suffices because nothing is drawn; if it cannot be created,
            // A4 in the requested orientation is returned instead.
            nint hdc = CreateICW("WINSPOOL", printer, null!, dm);
            if (hdc == 0) return PaperInfo.A4(o == PrintOrientation.Landscape);
            try
            {
                double dx = GetDeviceCaps(hdc, LOGPIXELSX), dy = GetDeviceCaps(hdc, LOGPIXELSY);
                double Mx(int v) => v / dx * 25.4;
                double My(int v) => v / dy * 25.4;
                // Guards the divisions inside Mx and My, which only run after this check.
                if (dx <= 0 || dy <= 0) return PaperInfo.A4(o == PrintOrientation.Landscape);
                return new PaperInfo(
                    Mx(GetDeviceCaps(hdc, PHYSICALWIDTH)), My(GetDeviceCaps(hdc, PHYSICALHEIGHT)),
                    Mx(GetDeviceCaps(hdc, PHYSICALOFFSETX)), My(GetDeviceCaps(hdc, PHYSICALOFFSETY)),
                    Mx(GetDeviceCaps(hdc, HORZRES)), My(GetDeviceCaps(hdc, VERTRES)));
            }
            finally { DeleteDC(hdc); }
        }
        finally { if (dm != 0) Marshal.FreeHGlobal(dm); }
    }

    public bool SupportsDuplex(string printer)
    {
        // A result of 1 means the driver reports duplex capability; any error or exception counts
        // as no duplex.
        try { return DeviceCapabilitiesW(printer, null, DC_DUPLEX, 0, 0) == 1; }
        catch { return false; }
    }

    /// <summary>
    /// Shows the driver's own dialog, seeded with the cached settings; only when the user confirms
    /// (IDOK) is the result stored as the new cache entry, otherwise false is returned and the
    /// cache stays as it was.
    /// </summary>
    public bool ShowSettings(nint hwnd, string printer)
    {
        var dm = DevMode(printer, hwnd);
        if (dm == null) return false;
        if (!OpenPrinterW(printer, out nint h, 0)) return false;
        nint dmIn = Marshal.AllocHGlobal(dm.Length);
        nint dmOut = 0;
        try
        {
            Marshal.Copy(dm, 0, dmIn, dm.Length);
            int need = DocumentPropertiesW(hwnd, h, printer, 0, 0, 0);
            if (need <= 0) return false;
            // The output buffer takes at least the cached length, in case the seeded buffer is
            // larger than the driver's current size.
            dmOut = Marshal.AllocHGlobal(Math.Max(need, dm.Length));
            if (DocumentPropertiesW(hwnd, h, printer, dmOut, dmIn, DM_IN_BUFFER | DM_OUT_BUFFER | DM_IN_PROMPT) != IDOK)
                return false;
            var buf = new byte[need];
            Marshal.Copy(dmOut, buf, 0, need);
            _devModes[printer] = buf;
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(dmIn);
            if (dmOut != 0) Marshal.FreeHGlobal(dmOut);
            ClosePrinter(h);
        }
    }

    public int Print(PrintRequest r, byte[] pdf, string docName)
    {
        int printed = 0;
        // Duplex is only requested for printers that report duplex capability; otherwise the
        // driver's setting is left alone.
        nint dm = PreparedDevMode(r.Printer, r.Orientation, SupportsDuplex(r.Printer) ? r.Duplex : (bool?)null);
        nint hdc = CreateDCW("WINSPOOL", r.Printer, null!, dm);
        if (hdc == 0)
        {
            if (dm != 0) Marshal.FreeHGlobal(dm);
            throw new InvalidOperationException("Der Druckauftrag konnte nicht gestartet werden.");
        }
        try
        {
            var di = new DOCINFO { cbSize = Marshal.SizeOf<DOCINFO>(), lpszDocName = docName };
            // A failure here throws before the inner try, so no AbortDoc is sent; the finally
            // still deletes the DC and frees the DEVMODE.
            if (StartDocW(hdc, ref di) <= 0) throw new InvalidOperationException("Der Druckauftrag konnte nicht gestartet werden.");
            try
            {
                using var doc = new PdfEngine(pdf, null);
                int hores = GetDeviceCaps(hdc, HORZRES), vertres = GetDeviceCaps(hdc, VERTRES);
                int lx = GetDeviceCaps(hdc, LOGPIXELSX), ly = GetDeviceCaps(hdc, LOGPIXELSY);
                SetStretchBltMode(hdc, 4); // HALFTONE
                // Zero or negative copies still print one pass; printed counts pages over all
                // passes, so 3 pages × 2 copies returns 6.
                for (int c = 0; c < Math.Max(1, r.Copies); c++)
                {
                    foreach (int i in r.Pages)
                    {
                        // Indices outside the document are skipped silently and are not counted.
                        if (i < 0 || i >= doc.PageCount) continue;
                        var (pw, ph) = doc.PageSize(i);
                        var fit = PrintLayout.Fit(pw, ph, hores, vertres, lx, ly, 300, r.Orientation == PrintOrientation.Auto);
                        var px = doc.RenderRotated(i, fit.BW, fit.BH, fit.Rot, true);
                        // The negative height marks a top-down bitmap, so the first row of the
                        // rendered pixels is the top of the page.
                        var bmi = new BITMAPINFOHEADER
                        {
                            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                            biWidth = fit.BW, biHeight = -fit.BH,
                            biPlanes = 1, biBitCount = 32
                        };
                        StartPage(hdc);
                        StretchDIBits(hdc, fit.X, fit.Y, fit.W, fit.H, 0, 0, fit.BW, fit.BH, px, ref bmi, 0, 0xCC0020);
                        EndPage(hdc);
                        printed++;
                    }
                    // Leere Rückseite, damit das nächste Exemplar auf einem neuen Blatt beginnt.
                    if (r.Duplex && r.Copies > 1 && r.Pages.Count % 2 == 1 && c < r.Copies - 1)
                    {
                        StartPage(hdc);
                        EndPage(hdc);
                    }
                }
                EndDoc(hdc);
            }
            catch { AbortDoc(hdc); throw; }
        }
        finally
        {
            DeleteDC(hdc);
            if (dm != 0) Marshal.FreeHGlobal(dm);
        }
        return printed;
    }
}
