using RendaDex.Media.Constant;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DocumentConvert
{
    /// <summary>
    /// Turns the PDFs at the top of the task folder into folders of PNG pages, one at a time.
    /// </summary>
    static class ConvertHelper
    {
        /// <summary>
        /// Returns one line of text a PDF, in name order.
        /// </summary>
        public static List<string> ConvertWatchFolder()
        {
            var _files = Directory.GetFiles(App.WatchFolder, "*.pdf", SearchOption.TopDirectoryOnly);
            Array.Sort(_files, StringComparer.OrdinalIgnoreCase);
            var _results = new List<string>();
            foreach (var _pdf in _files)
            {
                _results.Add(Convert(_pdf));
            }
            return _results;
        }

        /// <summary>
        /// A PDF whose conversion ends in time, throws nothing and leaves PNG files is deleted;
        /// any other is moved into App.ErrorFolder.
        /// </summary>
        static string Convert(string pdfPath)
        {
            string _name = Path.GetFileName(pdfPath);
            string _folder = Path.Combine(App.WatchFolder, Path.GetFileNameWithoutExtension(pdfPath));
            string _result;
            try
            {
                string _lower = _name.ToLower();
                var _task = Task.Factory.StartNew(() =>
                {
                    // PowerPoint exports go through MuPDF, everything else through Ghostscript.
                    if (_lower.EndsWith(".ppt.pdf") || _lower.EndsWith(".pptx.pdf"))
                    {
                        gsdll32Helper.PDF2PNG_PPT(pdfPath, _folder);
                    }
                    else
                    {
                        gsdll32Helper.PDF2PNG(pdfPath, 150, 150, Environment.ProcessorCount, _folder);
                    }
                });
                if (!_task.Wait(App.ConvertTimeout))
                {
                    throw new ExSys(String.Format("{0}: convert timeout ({1} ms)", _name, App.ConvertTimeout));
                }
                int _count = Directory.Exists(_folder) ? Directory.GetFiles(_folder, "*.png").Length : 0;
                if (_count == 0)
                {
                    throw new ExSys(String.Format("{0}: no png", _name));
                }
                FileHelper.DeleteFile(pdfPath);
                _result = String.Format("{0}: {1} png", _name, _count);
            }
            catch (Exception ex)
            {
                NTrace.LogAppError(App.AppName_DocumentConvert, ex);
                string _errorFolder = App.ErrorFolder;
                string _error = Path.Combine(_errorFolder, _name);
                FileHelper.DeleteFile(_error);
                File.Move(pdfPath, _error);
                _result = String.Format("{0}: moved to {1}", _name, Path.GetFileName(_errorFolder));
            }
            NTrace.LogAppMessage(App.AppName_DocumentConvert, "{0}", _result);
            return _result;
        }
    }
}
