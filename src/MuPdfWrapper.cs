/*
 * Renders one PDF page to a 24-bit GDI+ Bitmap through the native MuPDF library. ExtractPage opens
 * the file through PdfFileStream, which creates a MuPDF context, stream and document and frees
 * them in reverse order on Dispose. It then loads the page, and RenderPage draws it into an RGB
 * pixmap scaled by the zoom factor and copies the pixels into the bitmap before the page is freed.
 * Each call reopens the file, so rendering many pages repeats this setup for every page. The
 * structs mirror MuPDF's rectangle and matrix layouts, which are passed by value across P/Invoke.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing;

namespace DocumentConvert
{
    internal static class MuPdfWrapper
    {
        #region MuPdfWrapper
        /// <summary>
        /// Uses zoom 5, so a page whose bounds are 612 by 792 units renders to 3060 by 3960 pixels.
        /// </summary>
        public static Bitmap ExtractPage(string pdfFilename, int pageNumber)
        {
            return ExtractPage(pdfFilename, pageNumber, 5f);
        }

        public static Bitmap ExtractPage(string pdfFilename, int pageNumber, float zoomFactor)
        {
            // NOTE: The first page is 0 (Not 1)!
            var newPageNumber = Math.Max(0, pageNumber - 1);

            using (var stream = new PdfFileStream(pdfFilename))
            {
                var page = NativeMethods.LoadPage(stream.Document, newPageNumber);
                var bmp = RenderPage(stream.Context, stream.Document, page, zoomFactor);
                // The page is freed before the using block disposes the document it belongs to.
                NativeMethods.FreePage(stream.Document, page);
                return bmp;
            }
        }

        unsafe private static Bitmap RenderPage(IntPtr context, IntPtr document, IntPtr page, float zoomFactor)
        {
            var mediaBox = NativeMethods.BoundPage(document, page);
            Matrix ctm = new Matrix();
            IntPtr pix = IntPtr.Zero, dev = IntPtr.Zero;

            var xZoom = zoomFactor;
            var yZoom = zoomFactor;
            // Bounds are scaled by the zoom and truncated: a width of 595.3 at zoom 5 gives 2976
            // pixels.
            var imgWidth = (int)(mediaBox.Width * xZoom);
            var imgHeight = (int)(mediaBox.Height * yZoom);
            // Only A and D are set, so the transform is a pure scale; B, C, E and F stay zero,
            // which means no rotation, skew or offset.
            ctm.A = xZoom;
            ctm.D = yZoom;
            pix = NativeMethods.NewPixmap(context, NativeMethods.FindDeviceColorSpace(context, "DeviceRGB"), imgWidth, imgHeight);
            // Fills every sample byte with 255, so areas the page does not paint come out white.
            NativeMethods.ClearPixmap(context, pix, 255);
            dev = NativeMethods.NewDrawDevice(context, pix);
            NativeMethods.RunPage(document, page, dev, ctm, IntPtr.Zero);
            NativeMethods.FreeDevice(dev);
            dev = IntPtr.Zero;

            Bitmap image = new Bitmap(imgWidth, imgHeight, PixelFormat.Format24bppRgb);

            //锁定图片
            BitmapData data = image.LockBits(new Rectangle(0, 0, imgWidth, imgHeight), ImageLockMode.ReadWrite, image.PixelFormat);

            // Each source pixel takes four bytes, red, green and blue followed by a fourth byte
            // that is dropped. Format24bppRgb stores blue, green, red in memory, so the loop swaps
            // the first and third bytes.
            byte* pSample = (byte*)NativeMethods.GetSamples(context, pix).ToPointer();
            byte* dest = (byte*)data.Scan0.ToPointer();

            for (var y = 0; y < imgHeight; y++)
            {
                byte* pDest = dest;
                byte* pSrc = pSample;
                for (var x = 0; x < imgWidth; x++)
                {
                    *(pDest + 2) = *(pSrc);
                    *(pDest + 1) = *(pSrc + 1);
                    *pDest = *(pSrc + 2);
                    pDest += 3;
                    pSrc += 4;
                }
                // Destination rows advance by Stride, which GDI+ pads to a multiple of four (width
                // 3 gives 9 pixel bytes but a stride of 12), while source rows are packed at width
                // times four bytes.
                dest += data.Stride;
                pSample += imgWidth * 4;
            }
            image.UnlockBits(data);
            NativeMethods.DropPixmap(context, pix);
            // Only sets the DPI stored with the image; the pixel size comes from the zoom factor.
            image.SetResolution(150f, 150f);
            return image;
        }
        #endregion

        #region PdfFileStream
        sealed class PdfFileStream : IDisposable
        {
            /// <summary>
            /// 256 &lt;&lt; 20 is 268435456 bytes, a 256 MiB limit for MuPDF's resource store.
            /// </summary>
            const uint FZ_STORE_DEFAULT = 256 << 20;

            public IntPtr Context { get; private set; }

            public IntPtr Stream { get; private set; }

            public IntPtr Document { get; private set; }

            public PdfFileStream(string pdfFilename)
            {
                // The context comes first because the stream and the document are both created
                // within it.
                Context = NativeMethods.NewContext(IntPtr.Zero, IntPtr.Zero, FZ_STORE_DEFAULT);
                Stream = NativeMethods.OpenFile(Context, pdfFilename);
                Document = NativeMethods.OpenDocumentStream(Context, ".pdf", Stream);
            }

            public void Dispose()
            {
                // Released in reverse order of creation: the document closes before the stream it
                // reads from, and the context goes last.
                NativeMethods.CloseDocument(Document);
                NativeMethods.CloseStream(Stream);
                NativeMethods.FreeContext(Context);
            }
        }
        #endregion

        static class NativeMethods
        {
            const string DLL = "libmupdf.dll";

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_new_context")]
            public static extern IntPtr NewContext(IntPtr alloc, IntPtr locks, uint max_store);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_free_context")]
            public static extern IntPtr FreeContext(IntPtr ctx);

            /// <summary>
            /// The _w entry point takes a wide-character path, matching CharSet.Unicode, so
            /// non-ASCII file names pass through.
            /// </summary>
            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "fz_open_file_w")]
            public static extern IntPtr OpenFile(IntPtr ctx, string fileName);

            /// <summary>
            /// The magic ".pdf" selects the PDF handler for the stream.
            /// </summary>
            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_open_document_with_stream")]
            public static extern IntPtr OpenDocumentStream(IntPtr ctx, string magic, IntPtr stm);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_close")]
            public static extern IntPtr CloseStream(IntPtr stm);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_close_document")]
            public static extern IntPtr CloseDocument(IntPtr doc);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_count_pages")]
            public static extern int CountPages(IntPtr doc);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_bound_page")]
            public static extern MuPDFRectangle BoundPage(IntPtr doc, IntPtr page);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_clear_pixmap_with_value")]
            public static extern void ClearPixmap(IntPtr ctx, IntPtr pix, int byteValue);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_find_device_colorspace")]
            public static extern IntPtr FindDeviceColorSpace(IntPtr ctx, string colorspace);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_free_device")]
            public static extern void FreeDevice(IntPtr dev);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_free_page")]
            public static extern void FreePage(IntPtr doc, IntPtr page);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_load_page")]
            public static extern IntPtr LoadPage(IntPtr doc, int pageNumber);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_new_draw_device")]
            public static extern IntPtr NewDrawDevice(IntPtr ctx, IntPtr pix);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_new_pixmap")]
            public static extern IntPtr NewPixmap(IntPtr ctx, IntPtr colorspace, int width, int height);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_run_page")]
            public static extern void RunPage(IntPtr doc, IntPtr page, IntPtr dev, Matrix transform, IntPtr cookie);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_drop_pixmap")]
            public static extern void DropPixmap(IntPtr ctx, IntPtr pix);

            [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fz_pixmap_samples")]
            public static extern IntPtr GetSamples(IntPtr ctx, IntPtr pix);
        }
    }

    #region MuPDFRectangle
    /// <summary>
    /// Laid out like MuPDF's fz_rect (x0, y0, x1, y1) and returned by value from fz_bound_page;
    /// Width and Height are the distances between opposite edges.
    /// </summary>
    struct MuPDFRectangle
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;

        public float Width { get { return Right - Left; } }

        public float Height { get { return Bottom - Top; } }
    }
    #endregion

    #region Matrix
    /// <summary>
    /// MuPDF's fz_matrix, handed by value to fz_run_page: the six floats in this order.
    /// </summary>
    struct Matrix
    {
        public float A;
        public float B;
        public float C;
        public float D;
        public float E;
        public float F;
    }
    #endregion

    #region Dpi
    class Dpi
    {
        public float HorizontalDpi { get; set; }

        public float VerticalDpi { get; set; }
    }
    #endregion
}
