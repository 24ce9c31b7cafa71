/*
 * Turns a PDF into a folder of numbered PNG images, one per page, in two ways. PDF2PNG drives
 * Ghostscript in-process through gsdll32.dll. PDF2PNG_PPT counts pages with ITextSharpHelper and
 * renders up to 100 of them with MuPdfWrapper. Both copy the source to a temporary PDF, write
 * images into a temporary folder, and after success replace the destination folder by moving the
 * temporary one onto it; finally removes the temporary copies. PDF2PNG lets failures reach the
 * caller, while PDF2PNG_PPT only logs them.
 */
using RendaDex.Media.Constant;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace DocumentConvert
{
    public static class gsdll32Helper
    {
        #region gsdll32 import
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(System.IntPtr Destination, System.IntPtr Source, uint Length);
        #endregion
        #region gsdll32
        [DllImport("gsdll32.dll")]
        private static extern int gsapi_new_instance(out System.IntPtr pinstance, System.IntPtr caller_handle);
        [DllImport("gsdll32.dll")]
        private static extern int gsapi_init_with_args(System.IntPtr instance, int argc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 0)] string[] argv);
        [DllImport("gsdll32.dll")]
        private static extern int gsapi_exit(System.IntPtr instance);
        [DllImport("gsdll32.dll")]
        private static extern void gsapi_delete_instance(System.IntPtr instance);
        [DllImport("gsdll32.dll")]
        private static extern int gsapi_revision(ref GS_Revision pGSRevisionInfo, int intLen);
        [DllImport("gsdll32.dll")]
        private static extern int gsapi_set_stdio(System.IntPtr lngGSInstance, StdioCallBack gsdll_stdin, StdioCallBack gsdll_stdout, StdioCallBack gsdll_stderr);
        #endregion

        #region workFunc
        private static bool gsapi_pdf2img(string[] args)
        {
            int _return;
            IntPtr gsInstance = IntPtr.Zero;
            try
            {

                // A non-zero code or a zero handle means no instance was created; this exception,
                // like any other here, is logged and replaced by a generic ExSys.
                _return = gsapi_new_instance(out gsInstance, IntPtr.Zero);
                if (_return != 0 || gsInstance == IntPtr.Zero)
                {
                    throw new ExSys("Can not create a new istance of GhostScript, please check no other istance are running!");
                }

                // Ghostscript runs the whole conversion inside this call; SizeParamIndex 0 ties
                // the array length to argc, and the strings are marshalled as ANSI.
                _return = gsapi_init_with_args(gsInstance, args.Length, args);
                if (_return != 0)
                {
                    throw new ExSys("GhostScript convert failure!");
                }
            }
            catch (Exception ex)
            {
                NTrace.LogAppError(App.AppName_DocumentConvert, ex);
                throw new ExSys("GhostScript convert failure!");
            }
            finally
            {
                // Runs on success and on failure, so any created instance is shut down and
                // released.
                if (gsInstance != System.IntPtr.Zero)
                {
                    gsapi_exit(gsInstance);
                    gsapi_delete_instance(gsInstance);
                }
            }
            // Every non-zero code has already thrown above, so a normal return is true.
            return _return == 0;
        }
        #endregion
        public static void PDF2PNG(string pdfPath, int xRes, int yRes, int threads, string toFolder)
        {
            // A missing input returns silently and leaves toFolder untouched.
            if (!File.Exists(pdfPath))
            {
                return;
            }

            FileHelper.CreateFolder(toFolder);
            var tempFolder = FileHelper.GetTempFolder();
            var tempPdf = FileHelper.GetTempFile() + ".pdf";
            File.Copy(pdfPath, tempPdf);
            try
            {
                // %04d numbers pages from 1 with four digits: a three-page PDF yields 0001.png,
                // 0002.png and 0003.png.
                var outPath = Path.Combine(tempFolder, "%04d.png");
                // Ghostscript ignores the first argument as a program name. NOPAUSE and BATCH
                // process all pages without prompting and then exit, SAFER restricts file
                // operations, png16m writes 24-bit RGB, and the AlphaBits options antialias
                // graphics and text.
                var proArgs = new List<string>() { "pdf2img",
                    "-dNOPAUSE",
                    "-dBATCH",
                    "-dSAFER",
                    "-sDEVICE=png16m",
                    "-dGraphicsAlphaBits=4",
                    "-dTextAlphaBits=4",
                    String.Format("-r{0}x{1}",xRes,yRes),
                    String.Format("-dNumRenderingThreads={0}", threads),
                    String.Format("-sOutputFile={0}",outPath),
                    tempPdf
                };

                var ret = gsapi_pdf2img(proArgs.ToArray());
                if (!ret)
                {
                    throw new ExSys("转化png 文件失败");
                }
                // A zero result code with no PNG written still counts as failure.
                var checkFile = Directory.GetFiles(tempFolder, "*.png", SearchOption.TopDirectoryOnly);
                if (checkFile.Length == 0)
                {
                    throw new ExSys("转化png 文件失败");
                }
                // Directory.Move fails when the destination exists, so the old folder is deleted
                // first; if an earlier step throws, toFolder keeps its previous content.
                FileHelper.DeleteFolder(toFolder);
                Directory.Move(tempFolder, toFolder);
            }
            finally
            {
                FileHelper.DeleteFolder(tempFolder);
                FileHelper.DeleteFile(tempPdf);
            }
        }
        public static void PDF2PNG_PPT(string pdfPath, string toFolder)
        {
            if (!File.Exists(pdfPath))
            {
                return;
            }

            FileHelper.CreateFolder(toFolder);
            var tempFolder = FileHelper.GetTempFolder();
            var tempPdf = FileHelper.GetTempFile() + ".pdf";
            File.Copy(pdfPath, tempPdf);
            try
            {
                int count = ITextSharpHelper.GetTotalPages(tempPdf);
                if (count == 0)
                {
                    throw new ExSys("读取PDF文件页数失败");
                }
                // Caps output at 100 pages: a 250-page file yields only 0001.png to 0100.png.
                count = count > 100 ? 100 : count;
                for (var i = 1; i <= count; i++)
                {
                    string toFile = Path.Combine(tempFolder, string.Format("{0:0000}.png", i));
                    // ExtractPage takes 1-based page numbers like i and reopens the PDF for every
                    // page.
                    using (var img = MuPdfWrapper.ExtractPage(tempPdf, i))
                    {
                        img.Save(toFile, ImageFormat.Png);
                    }
                }
                FileHelper.DeleteFolder(toFolder);
                Directory.Move(tempFolder, toFolder);
            }
            catch (Exception ex)
            {
                // Every failure, including a zero page count, is only logged, so the caller gets
                // no exception.
                NTrace.LogError(ex);
            }
            finally
            {
                FileHelper.DeleteFolder(tempFolder);
                FileHelper.DeleteFile(tempPdf);
            }
        }
        private static void SaveAsPNG_withCxImage(string source, string target)
        {
        }
    }

    /// <summary>
    /// Ghostscript's gsapi_revision_t.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct GS_Revision
    {
        public IntPtr strProduct;
        public IntPtr strCopyright;
        public int intRevision;
        public int intRevisionDate;
    }

    /// <summary>
    /// Ghostscript's stdio callback: returns the number of bytes handled.
    /// </summary>
    delegate int StdioCallBack(IntPtr handle, IntPtr buffer, int length);
}
