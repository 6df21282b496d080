/*
 * Declares the entry points of the native pdfium library that the rest of PdfRasterizer calls. A
 * document is loaded from a pinned memory buffer, pages are loaded from the document handle, and
 * text pages, objects, clip paths and segments are reached from a page handle. Every call passes
 * plain handles (nint), so lifetimes are managed by the callers, which close text pages before
 * pages and close documents before unpinning their buffers. The first class holds the core calls
 * used by rendering and text extraction, and the second holds the layout calls that ReadContent
 * uses for fonts, colours, forms and clips.
 */
using System;
using System.Runtime.InteropServices;

namespace SignPDF;

internal static partial class PdfRasterizer
{
    private static class Native
    {
        /// <summary>
        /// The library is resolved at its first call, so a missing or wrong-architecture binary
        /// surfaces there as DllNotFoundException, EntryPointNotFoundException or
        /// BadImageFormatException, which PdfiumOpen catches to set _pdfiumMissing.
        /// </summary>
        private const string Dll = "pdfium";

        // --- Library / document lifecycle ---
        [DllImport(Dll)] public static extern void FPDF_InitLibrary();
        /// <summary>
        /// PDFium reads data for as long as the document is open, so PdfiumOpen keeps the array
        /// pinned until Forget has called FPDF_CloseDocument.
        /// </summary>
        [DllImport(Dll)] public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, string password);
        [DllImport(Dll)] public static extern void FPDF_CloseDocument(nint doc);

        /// <summary>
        /// Callers treat a zero handle as failure and return null without closing anything.
        /// </summary>
        [DllImport(Dll)] public static extern nint FPDF_LoadPage(nint doc, int index);
        [DllImport(Dll)] public static extern void FPDF_ClosePage(nint page);
        /// <summary>
        /// The results are in points, and ReadContent scales them by 8 for FPDF_PageToDevice, so a
        /// 612-point width becomes 4896 device units and dividing by 8 keeps eighth-point
        /// precision.
        /// </summary>
        [DllImport(Dll)] public static extern float FPDF_GetPageWidthF(nint page);
        [DllImport(Dll)] public static extern float FPDF_GetPageHeightF(nint page);

        /// <summary>
        /// In PdfiumRender the buffer is the locked Scan0 of a Format32bppArgb bitmap, whose memory
        /// layout matches format 4 (BGRA); the handle must be destroyed before UnlockBits.
        /// </summary>
        [DllImport(Dll)] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint buffer, int stride);
        /// <summary>
        /// The colour is ARGB, so 0xFFFFFFFF paints opaque white before rendering.
        /// </summary>
        [DllImport(Dll)] public static extern void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Dll)] public static extern void FPDFBitmap_Destroy(nint bitmap);

        [DllImport(Dll)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        // --- Text extraction ---
        [DllImport(Dll)] public static extern nint FPDFText_LoadPage(nint page);
        [DllImport(Dll)] public static extern void FPDFText_ClosePage(nint textPage);
        [DllImport(Dll)] public static extern int FPDFText_CountChars(nint textPage);
        /// <summary>
        /// This returns a full code point, which is why callers turn values above 0xFFFF into
        /// spaces.
        /// </summary>
        [DllImport(Dll)] public static extern uint FPDFText_GetUnicode(nint textPage, int index);
        /// <summary>Char box in PDF page points (bottom-left origin).</summary>
        [DllImport(Dll)] public static extern int FPDFText_GetCharBox(nint textPage, int index, out double left, out double right, out double bottom, out double top);

        /// <summary>
        /// This maps page points into a top-left-origin device area, so page top becomes a smaller
        /// device y.
        /// </summary>
        [DllImport(Dll)] public static extern int FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);

        // --- Page objects ---
        [DllImport(Dll)] public static extern int FPDFPage_CountObjects(nint page);
        [DllImport(Dll)] public static extern nint FPDFPage_GetObject(nint page, int index);
        [DllImport(Dll)] public static extern int FPDFPageObj_GetType(nint obj);
        /// <summary>
        /// The out order here is left, bottom, right, top, unlike FPDFText_GetCharBox's left,
        /// right, bottom, top.
        /// </summary>
        [DllImport(Dll)] public static extern int FPDFPageObj_GetBounds(nint obj, out float left, out float bottom, out float right, out float top);
    }

    private static class NativeLayout
    {
        private const string Dll = "pdfium";

        /// <summary>Font size in points.</summary>
        [DllImport(Dll, EntryPoint = "FPDFText_GetFontSize")]
        public static extern double FPDFText_GetFontSize(nint textPage, int index);
        [DllImport(Dll, EntryPoint = "FPDFText_GetFontInfo")]
        public static extern uint FPDFText_GetFontInfo(nint textPage, int index, byte[] buffer, uint buflen, out int flags);
        [DllImport(Dll, EntryPoint = "FPDFText_GetFontWeight")]
        public static extern int FPDFText_GetFontWeight(nint textPage, int index);
        [DllImport(Dll, EntryPoint = "FPDFText_GetFillColor")]
        public static extern int FPDFText_GetFillColor(nint textPage, int index, out uint r, out uint g, out uint b, out uint a);
        /// <summary>Loose glyph box in PDF points.</summary>
        [DllImport(Dll, EntryPoint = "FPDFText_GetLooseCharBox")]
        public static extern int FPDFText_GetLooseCharBox(nint textPage, int index, out FsRectF rect);
        /// <summary>
        /// ReadContent ignores fills whose alpha is zero.
        /// </summary>
        [DllImport(Dll, EntryPoint = "FPDFPageObj_GetFillColor")]
        public static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);

        /// <summary>Stroke/fill mode: fillMode 0 (none) 1 (alternate) 2 (winding);
        /// stroke nonzero when the path is stroked at all.</summary>
        [DllImport(Dll, EntryPoint = "FPDFPath_GetDrawMode")]
        public static extern int FPDFPath_GetDrawMode(nint path, out int fillMode, out int stroke);

        // --- Form XObjects / matrices ---
        [DllImport(Dll, EntryPoint = "FPDFFormObj_CountObjects")]
        public static extern int FPDFFormObj_CountObjects(nint form);
        [DllImport(Dll, EntryPoint = "FPDFFormObj_GetObject")]
        public static extern nint FPDFFormObj_GetObject(nint form, uint index);
        [DllImport(Dll, EntryPoint = "FPDFPageObj_GetMatrix")]
        public static extern int FPDFPageObj_GetMatrix(nint obj, out FsMatrix matrix);

        /// <summary>Segments in a path object.</summary>
        [DllImport(Dll, EntryPoint = "FPDFPath_CountSegments")]
        public static extern int FPDFPath_CountSegments(nint path);

        // --- Clip paths ---
        [DllImport(Dll, EntryPoint = "FPDFPageObj_GetClipPath")]
        public static extern nint FPDFPageObj_GetClipPath(nint obj);
        [DllImport(Dll, EntryPoint = "FPDFClipPath_CountPaths")]
        public static extern int FPDFClipPath_CountPaths(nint clip);
        [DllImport(Dll, EntryPoint = "FPDFClipPath_CountPathSegments")]
        public static extern int FPDFClipPath_CountPathSegments(nint clip, int pathIndex);
        [DllImport(Dll, EntryPoint = "FPDFClipPath_GetPathSegment")]
        public static extern nint FPDFClipPath_GetPathSegment(nint clip, int pathIndex, int segmentIndex);
        /// <summary>
        /// The return value is nonzero only when the point was read, and ReadContent skips a point
        /// otherwise.
        /// </summary>
        [DllImport(Dll, EntryPoint = "FPDFPathSegment_GetPoint")]
        public static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
    }
}
