/*
 * Tests the Ghostscript and MuPDF renderers, the page counter and one pass over the watch folder
 * with a two-page sample PDF beside the test assembly. Each test writes into a fresh GUID folder
 * under TestOut, and the failure tests seed that folder with keep.txt to show the target is left
 * as it was.
 */
using DocumentConvert;
using RendaDex.Media.Constant;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

// Ghostscript runs one instance at a time, and the tests share the program's folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocumentConvert.Tests
{
    public class ConvertTests
    {
        static string Pdf { get { return Path.Combine(FileHelper.AssemblyFolder, "two-pages.pdf"); } }

        static string NewFolder()
        {
            return Path.Combine(FileHelper.AssemblyFolder, "TestOut", Guid.NewGuid().ToString("N"));
        }

        static string Junk()
        {
            // The junk file sits in TestOut and holds plain text instead of a PDF.
            var _junk = NewFolder() + ".pdf";
            Directory.CreateDirectory(Path.GetDirectoryName(_junk));
            File.WriteAllText(_junk, "not a pdf");
            return _junk;
        }

        /// <summary>
        /// Read through File, since GDI+ does not follow MONO_IOMAP to the task folder.
        /// </summary>
        static Bitmap Png(params string[] path)
        {
            return new Bitmap(new MemoryStream(File.ReadAllBytes(Path.Combine(path))));
        }

        static void AssertUnchanged(string folder)
        {
            Assert.Equal(new[] { "keep.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        static string FolderWithFile()
        {
            var _folder = NewFolder();
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "keep.txt"), "old");
            return _folder;
        }

        [Fact]
        public void PDF2PNG_RendersNumberedPagesAndLeavesNoTempPdf()
        {
            var _folder = FolderWithFile();
            var _temp = Path.Combine(FileHelper.AssemblyFolder, "Temp");
            // Counting temp PDFs before the call lets the test show that PDF2PNG leaves none
            // behind, without needing Temp to start empty.
            int _tempPdfs = Directory.Exists(_temp) ? Directory.GetFiles(_temp, "*.pdf").Length : 0;
            gsdll32Helper.PDF2PNG(Pdf, 150, 150, 2, _folder);

            // keep.txt is gone, so PDF2PNG replaces the target folder's contents, and the pages
            // are numbered from 0001.
            Assert.Equal(new[] { "0001.png", "0002.png" }, Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(f => f));
            using (var _png = Png(_folder, "0001.png"))
            {
                // At 150 dpi a 200-point-wide page gives 200 / 72 * 150 = 416.7, which comes out
                // as 417 pixels.
                Assert.Equal(417, _png.Width);
            }
            Assert.Equal(_tempPdfs, Directory.GetFiles(_temp, "*.pdf").Length);
        }

        [Fact]
        public void PDF2PNG_UnreadablePdfThrowsAndKeepsTarget()
        {
            var _folder = FolderWithFile();
            Assert.Throws<ExSys>(() => gsdll32Helper.PDF2PNG(Junk(), 150, 150, 2, _folder));
            AssertUnchanged(_folder);
        }

        [Fact]
        public void PDF2PNG_PPT_RendersEachPageAtZoomFive()
        {
            var _folder = NewFolder();
            gsdll32Helper.PDF2PNG_PPT(Pdf, _folder);

            Assert.Equal(new[] { "0001.png", "0002.png" }, Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(f => f));
            using (var _png = Png(_folder, "0002.png"))
            {
                // The page is 200 x 100 points: white paper with dark text on it.
                Assert.Equal(new Size(1000, 500), _png.Size);
                Assert.Equal(Color.White.ToArgb(), _png.GetPixel(5, 5).ToArgb());
                int _dark = 0;
                // Sampling every fourth pixel in each direction checks 250 x 125 = 31,250 points,
                // and 500 to 10,000 dark ones means text is drawn but the page is not mostly dark.
                for (int x = 0; x < _png.Width; x += 4)
                {
                    for (int y = 0; y < _png.Height; y += 4)
                    {
                        if (_png.GetPixel(x, y).GetBrightness() < 0.3)
                        {
                            _dark++;
                        }
                    }
                }
                Assert.InRange(_dark, 500, 10000);
            }
        }

        [Fact]
        public void PDF2PNG_PPT_UnreadablePdfKeepsTarget()
        {
            var _folder = FolderWithFile();
            // Unlike PDF2PNG, this renderer is expected not to throw on a bad file, so the test
            // checks only that the target is untouched.
            gsdll32Helper.PDF2PNG_PPT(Junk(), _folder);
            AssertUnchanged(_folder);
        }

        [Fact]
        public void GetTotalPages_CountsPagesAndGivesZeroForMissingFile()
        {
            Assert.Equal(2, ITextSharpHelper.GetTotalPages(Pdf));
            // A missing file gives 0 pages rather than an exception.
            Assert.Equal(0, ITextSharpHelper.GetTotalPages(Pdf + ".missing"));
        }

        [Fact]
        public void ConvertWatchFolder_ConvertsRoutesAndMovesFailures()
        {
            var _watch = App.WatchFolder;
            // The names put a, b and c in that order, and the upper-case PPTX shows that the
            // routing ignores case.
            File.Copy(Pdf, Path.Combine(_watch, "a.pdf"), true);
            File.Copy(Pdf, Path.Combine(_watch, "b.PPTX.pdf"), true);
            File.WriteAllText(Path.Combine(_watch, "c.pdf"), "not a pdf");

            var _lines = ConvertHelper.ConvertWatchFolder();

            // Results follow name order. The converted files are deleted and the bad one is moved,
            // so no files are left at the top of the watch folder.
            Assert.Equal(new[] { "a.pdf: 2 png", "b.PPTX.pdf: 2 png", "c.pdf: moved to DocmentError" }, _lines);
            Assert.Empty(Directory.GetFiles(_watch));
            Assert.True(File.Exists(Path.Combine(App.ErrorFolder, "c.pdf")));
            using (var _gs = Png(_watch, "a", "0002.png"))
            using (var _mupdf = Png(_watch, "b.PPTX", "0002.png"))
            {
                // 150 dpi through Ghostscript, zoom 5 through MuPDF.
                Assert.Equal(417, _gs.Width);
                // 1000 pixels is the 200-point width at zoom 5.
                Assert.Equal(1000, _mupdf.Width);
            }
        }
    }
}
