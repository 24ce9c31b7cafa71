using System;
using System.IO;

namespace RendaDex.Media.Constant
{
    /// <summary>
    /// Folders and files of the program. Temp files and folders live under AssemblyFolder, so that
    /// Directory.Move from them stays on one volume.
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// The folder of DocumentConvert.exe.
        /// </summary>
        public static string AssemblyFolder
        {
            get { return Path.GetDirectoryName(typeof(FileHelper).Assembly.Location); }
        }

        public static void CreateFolder(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// A path that is already gone is not an error.
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Deletes the folder with all it holds. A path that is already gone is not an error.
        /// </summary>
        public static void DeleteFolder(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// A new empty folder.
        /// </summary>
        public static string GetTempFolder()
        {
            var _f = GetTempFile();
            CreateFolder(_f);
            return _f;
        }

        /// <summary>
        /// A new unique path that is not created yet.
        /// </summary>
        public static string GetTempFile()
        {
            var _temp = Path.Combine(AssemblyFolder, "Temp");
            CreateFolder(_temp);
            return Path.Combine(_temp, Guid.NewGuid().ToString("N"));
        }
    }
}
