// Stand-in for the PDFiumCore binding package (not served here): P/Invoke declarations of only the
// PDFium functions that Norsavio.Core.PdfEngine calls, grouped by PDFium header as the package does.
// Library name "pdfium" resolves libpdfium.so from the NuGet package bblanchon.PDFium.Linux.
// Handles are IntPtr, FPDF_BOOL is int, C unsigned long is CULong (8 bytes on Linux), size_t is nuint.
using System.Runtime.InteropServices;

namespace PDFiumCore;

/// <summary>
/// Declares the native PDFium functions as raw calls, with no wrapping. FS_RECTF and FS_MATRIX are
/// sequential output structures that the text and page-object calls fill through pointers.
/// FPDF_FILEWRITE gives FPDF_SaveAsCopy a version and an unmanaged WriteBlock function pointer that
/// receives the saved bytes. The integer constants are the flag, bitmap format, error and
/// object-type values these calls take or return. Every class binds to the same native library
/// name, so results and errors come straight from PDFium.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct FS_RECTF { public float Left, Top, Right, Bottom; }

[StructLayout(LayoutKind.Sequential)]
public struct FS_MATRIX { public float A, B, C, D, E, F; }

/// <summary>FPDF_FILEWRITE: version 1 and the WriteBlock callback
/// (int WriteBlock(FPDF_FILEWRITE* self, const void* data, unsigned long size)).</summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct FPDF_FILEWRITE
{
    public int Version;
    public delegate* unmanaged<FPDF_FILEWRITE*, void*, CULong, int> WriteBlock;
}

public static unsafe class fpdfview
{
    const string Lib = "pdfium";
    public const int FPDF_ANNOT = 0x01, FPDF_GRAYSCALE = 0x08, FPDF_PRINTING = 0x800;
    public const int FPDFBitmap_Unknown = 0, FPDFBitmap_Gray = 1, FPDFBitmap_BGR = 2, FPDFBitmap_BGRx = 3, FPDFBitmap_BGRA = 4;
    public const int FPDF_ERR_SUCCESS = 0, FPDF_ERR_UNKNOWN = 1, FPDF_ERR_FILE = 2, FPDF_ERR_FORMAT = 3,
        FPDF_ERR_PASSWORD = 4, FPDF_ERR_SECURITY = 5, FPDF_ERR_PAGE = 6;

    [DllImport(Lib)] public static extern void FPDF_InitLibrary();
    [DllImport(Lib)] public static extern IntPtr FPDF_LoadMemDocument64(void* data_buf, nuint size, byte* password);
    [DllImport(Lib)] public static extern CULong FPDF_GetLastError();
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr document);
    [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr document);
    [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int page_index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);
    [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(IntPtr page);
    [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(IntPtr page);
    [DllImport(Lib)] public static extern int FPDF_GetPageBoundingBox(IntPtr page, FS_RECTF* rect);
    [DllImport(Lib)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, void* first_scan, int stride);
    [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, CULong color);
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    [DllImport(Lib)] public static extern void* FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetWidth(IntPtr bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetHeight(IntPtr bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetFormat(IntPtr bitmap);
}

public static unsafe class fpdf_formfill
{
    const string Lib = "pdfium";
    /// <summary>FPDF_FORMFILLINFO is an int version and about 37 callback pointers; a zeroed block of
    /// this size with version 1 is a valid one (PDFium checks every callback for null).</summary>
    public const int FormFillInfoSize = 512;

    [DllImport(Lib)] public static extern IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr document, void* formInfo);
    [DllImport(Lib)] public static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr hHandle);
    [DllImport(Lib)] public static extern void FORM_OnAfterLoadPage(IntPtr page, IntPtr hHandle);
    [DllImport(Lib)] public static extern void FORM_OnBeforeClosePage(IntPtr page, IntPtr hHandle);
    [DllImport(Lib)] public static extern void FPDF_FFLDraw(IntPtr hHandle, IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);
}

public static unsafe class fpdf_text
{
    const string Lib = "pdfium";
    public const int FPDF_MATCHCASE = 0x1;

    [DllImport(Lib)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
    [DllImport(Lib)] public static extern void FPDFText_ClosePage(IntPtr text_page);
    [DllImport(Lib)] public static extern int FPDFText_CountChars(IntPtr text_page);
    [DllImport(Lib)] public static extern uint FPDFText_GetUnicode(IntPtr text_page, int index);
    [DllImport(Lib)] public static extern int FPDFText_GetLooseCharBox(IntPtr text_page, int index, FS_RECTF* rect);
    [DllImport(Lib)] public static extern double FPDFText_GetFontSize(IntPtr text_page, int index);
    [DllImport(Lib)] public static extern int FPDFText_GetMatrix(IntPtr text_page, int index, FS_MATRIX* matrix);
    [DllImport(Lib)] public static extern int FPDFText_GetFontWeight(IntPtr text_page, int index);
    [DllImport(Lib)] public static extern CULong FPDFText_GetFontInfo(IntPtr text_page, int index, void* buffer, CULong buflen, int* flags);
    [DllImport(Lib)] public static extern IntPtr FPDFText_GetTextObject(IntPtr text_page, int index);
    [DllImport(Lib)] public static extern int FPDFText_GetText(IntPtr text_page, int start_index, int count, ushort* result);
    [DllImport(Lib)] public static extern IntPtr FPDFText_FindStart(IntPtr text_page, ushort* findwhat, CULong flags, int start_index);
    [DllImport(Lib)] public static extern int FPDFText_FindNext(IntPtr handle);
    [DllImport(Lib)] public static extern void FPDFText_FindClose(IntPtr handle);
    [DllImport(Lib)] public static extern int FPDFText_GetSchResultIndex(IntPtr handle);
    [DllImport(Lib)] public static extern int FPDFText_GetSchCount(IntPtr handle);
    [DllImport(Lib)] public static extern int FPDFText_CountRects(IntPtr text_page, int start_index, int count);
    [DllImport(Lib)] public static extern int FPDFText_GetRect(IntPtr text_page, int rect_index, double* left, double* top, double* right, double* bottom);
}

public static unsafe class fpdf_edit
{
    const string Lib = "pdfium";
    public const int FPDF_PAGEOBJ_TEXT = 1, FPDF_PAGEOBJ_PATH = 2, FPDF_PAGEOBJ_IMAGE = 3,
        FPDF_PAGEOBJ_SHADING = 4, FPDF_PAGEOBJ_FORM = 5;
    public const int FPDF_FONT_TRUETYPE = 2, FPDF_FILLMODE_WINDING = 2, FPDF_TEXTRENDERMODE_INVISIBLE = 3;

    [DllImport(Lib)] public static extern int FPDFPage_GetRotation(IntPtr page);
    [DllImport(Lib)] public static extern void FPDFPage_SetRotation(IntPtr page, int rotate);
    [DllImport(Lib)] public static extern int FPDFPage_CountObjects(IntPtr page);
    [DllImport(Lib)] public static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
    [DllImport(Lib)] public static extern int FPDFPage_RemoveObject(IntPtr page, IntPtr page_object);
    [DllImport(Lib)] public static extern void FPDFPage_InsertObject(IntPtr page, IntPtr page_object);
    [DllImport(Lib)] public static extern int FPDFPage_GenerateContent(IntPtr page);
    [DllImport(Lib)] public static extern void FPDFPageObj_Destroy(IntPtr page_object);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetType(IntPtr page_object);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetBounds(IntPtr page_object, float* left, float* bottom, float* right, float* top);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetMatrix(IntPtr page_object, FS_MATRIX* matrix);
    [DllImport(Lib)] public static extern void FPDFPageObj_Transform(IntPtr page_object, double a, double b, double c, double d, double e, double f);
    [DllImport(Lib)] public static extern int FPDFPageObj_GetFillColor(IntPtr page_object, uint* R, uint* G, uint* B, uint* A);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetFillColor(IntPtr page_object, uint R, uint G, uint B, uint A);
    [DllImport(Lib)] public static extern IntPtr FPDFPageObj_CreateNewRect(float x, float y, float w, float h);
    [DllImport(Lib)] public static extern int FPDFPath_SetDrawMode(IntPtr path, int fillmode, int stroke);
    [DllImport(Lib)] public static extern int FPDFFormObj_CountObjects(IntPtr form_object);
    [DllImport(Lib)] public static extern IntPtr FPDFFormObj_GetObject(IntPtr form_object, CULong index);
    [DllImport(Lib)] public static extern int FPDFFormObj_RemoveObject(IntPtr form_object, IntPtr page_object);
    [DllImport(Lib)] public static extern IntPtr FPDFPageObj_CreateTextObj(IntPtr document, IntPtr font, float font_size);
    [DllImport(Lib)] public static extern int FPDFText_SetText(IntPtr text_object, ushort* text);
    [DllImport(Lib)] public static extern IntPtr FPDFText_LoadFont(IntPtr document, byte* data, uint size, int font_type, int cid);
    [DllImport(Lib)] public static extern IntPtr FPDFText_LoadStandardFont(IntPtr document, byte* font);
    [DllImport(Lib)] public static extern void FPDFFont_Close(IntPtr font);
    [DllImport(Lib)] public static extern CULong FPDFTextObj_GetText(IntPtr text_object, IntPtr text_page, ushort* buffer, CULong length);
    [DllImport(Lib)] public static extern IntPtr FPDFTextObj_GetFont(IntPtr text);
    [DllImport(Lib)] public static extern int FPDFTextObj_GetFontSize(IntPtr text, float* size);
    [DllImport(Lib)] public static extern int FPDFTextObj_GetTextRenderMode(IntPtr text);
    [DllImport(Lib)] public static extern nuint FPDFFont_GetFamilyName(IntPtr font, byte* buffer, nuint length);
    [DllImport(Lib)] public static extern nuint FPDFFont_GetBaseFontName(IntPtr font, byte* buffer, nuint length);
    [DllImport(Lib)] public static extern int FPDFFont_GetWeight(IntPtr font);
    [DllImport(Lib)] public static extern int FPDFFont_GetFlags(IntPtr font);
    [DllImport(Lib)] public static extern int FPDFFont_GetItalicAngle(IntPtr font, int* angle);
    [DllImport(Lib)] public static extern int FPDFFont_GetIsEmbedded(IntPtr font);
    [DllImport(Lib)] public static extern IntPtr FPDFPageObj_NewImageObj(IntPtr document);
    [DllImport(Lib)] public static extern int FPDFImageObj_SetBitmap(IntPtr* pages, int count, IntPtr image_object, IntPtr bitmap);
    [DllImport(Lib)] public static extern int FPDFImageObj_SetMatrix(IntPtr image_object, double a, double b, double c, double d, double e, double f);
    [DllImport(Lib)] public static extern int FPDFImageObj_GetImagePixelSize(IntPtr image_object, uint* width, uint* height);
    [DllImport(Lib)] public static extern IntPtr FPDFImageObj_GetBitmap(IntPtr image_object);
    [DllImport(Lib)] public static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr document, IntPtr page, IntPtr image_object);
}

public static unsafe class fpdf_save
{
    const string Lib = "pdfium";
    public const int FPDF_INCREMENTAL = 1, FPDF_NO_INCREMENTAL = 2, FPDF_REMOVE_SECURITY = 3;

    [DllImport(Lib)] public static extern int FPDF_SaveAsCopy(IntPtr document, FPDF_FILEWRITE* pFileWrite, CULong flags);
}

public static class fpdf_flatten
{
    const string Lib = "pdfium";
    public const int FLAT_NORMALDISPLAY = 0, FLAT_PRINT = 1;
    public const int FLATTEN_FAIL = 0, FLATTEN_SUCCESS = 1, FLATTEN_NOTHINGTODO = 2;

    [DllImport(Lib)] public static extern int FPDFPage_Flatten(IntPtr page, int nFlag);
}

public static class fpdf_annot
{
    const string Lib = "pdfium";

    [DllImport(Lib)] public static extern int FPDFPage_GetAnnotCount(IntPtr page);
}
