/*
 * Entry point and shared settings for a document conversion program. It runs as a Windows service
 * when started with -S and as a Windows Forms application otherwise, and a named mutex allows only
 * one instance. At start it schedules a background task that deletes log files older than two
 * days. The static properties read configuration once and cache it: the web service address and
 * its DBService client, timing values from appSettings, and working folders under the assembly
 * folder. Two helpers remove or write registry values, one of them in the current user's
 * auto-start Run key.
 */
using System;
using System.ServiceProcess;
using System.Windows.Forms;
using RendaDex.Media.Constant;
using System.IO;
using RendaDex.Media.Serialization;
using DBServiceClient.DBClient;
using System.Configuration;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;

namespace DocumentConvert
{
    static class App
    {
        #region static method
        static string webURL;
        static DBService _db;
        static int? interval, convertTimeout;
        static string watchFolder;
        public static string AppName_DocumentConvert = "DocumentConvert";

        /// <summary>
        /// Main starts this as a task, so the 120000 ms (two-minute) sleep delays only the cleanup
        /// and not startup.
        /// </summary>
        static Action _waitDeleteLogs = () =>
        {
            System.Threading.Thread.Sleep(120000);
            DeleteLogFolder();
        };
        [STAThread]
        static void Main(string[] args)
        {
            bool ret = false;
            try
            {
                // With initiallyOwned true, ret is false when another process already holds a
                // mutex named after the product, so a second launch returns at once; this process
                // holds the mutex until the using block ends, which is its whole run.
                using (var mutex = new System.Threading.Mutex(true, Application.ProductName, out ret))
                {
                    if (!ret)
                    {
                        return;
                    }
                    Task.Factory.StartNew(_waitDeleteLogs);
                    NTrace.AddFileListeners(AppName_DocumentConvert);
                    if (args != null && args.Length > 0)
                    {
                        foreach (var item in args)
                        {
                            NTrace.LogAppMessage(App.AppName_DocumentConvert, "Main=>Args=>{0}", item);
                        }
                    }

                    // The -S switch is matched case-insensitively at any position; any other
                    // arguments are only logged above.
                    int serviceArg = 0;
                    if (args != null)
                    {
                        foreach (string arg in args)
                        {
                            if (arg.ToUpper() == "-S")
                            {
                                serviceArg = 1;
                                break;
                            }
                        }
                    }
                    if (serviceArg == 1)
                    {
                        ServiceBase.Run(new ServiceBase[] { new WindowsService() });//NET_VERSION 4.0
                    }
                    else
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        // CatchException sends exceptions from the UI thread to
                        // Application_ThreadException instead of ending the process; exceptions on
                        // other threads reach CurrentDomain_UnhandledException.
                        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                        Application.ThreadException += Application_ThreadException;
                        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                        Application.Run(new WindowsApplication());
                    }
                }
            }
            catch (Exception ex)
            {
                NTrace.LogAppError(AppName_DocumentConvert, ex);
            }
        }
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            NTrace.LogError(e.ToString());
            // When the runtime marks the exception as fatal, the process exits with code 1 right
            // after logging it.
            if (e.IsTerminating)
            {
                Environment.Exit(1);
            }
        }
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // These two exception types are dropped without logging; every other one is logged and
            // the application keeps running.
            if (e.Exception is ThreadAbortException || e.Exception is ObjectDisposedException)
            {
                return;
            }
            NTrace.LogError(e.ToString());
        }
        #endregion
        public static string WebURL
        {
            get
            {
                // Only the host and port part is cached; the service path is appended on every
                // call, giving http, then the configured WebIP4Server and WebPort, then
                // /Services/DBService.asmx.
                if (String.IsNullOrEmpty(webURL))
                {
                    webURL = string.Format("http://{0}:{1}",
                        ConfigurationHelper<ServerConfiguration>.Current.WebIP4Server,
                        ConfigurationHelper<ServerConfiguration>.Current.WebPort);
                }
                return webURL + "/Services/DBService.asmx";
            }
        }
        public static DBService DB
        {
            get
            {
                // The client is built on first access and keeps the address read then; later
                // configuration changes do not reach it.
                if (_db == null)
                {
                    _db = new DBService();
                    _db.Url = WebURL;
                }
                return _db;
            }
        }

        public static int Interval
        {
            get
            {
                if (!interval.HasValue)
                {
                    string _txt = ConfigurationManager.AppSettings["Interval"];
                    if (String.IsNullOrEmpty(_txt))
                    {
                        // A missing or empty setting throws ExSys, and a non-numeric one makes
                        // Int32.Parse throw; nothing is cached in either case, so the next access
                        // reads the setting again.
                        throw new ExSys("appSettings - Interval not found!");
                    }
                    interval = Int32.Parse(_txt);
                }
                return interval.Value;
            }
        }
        public static int ConvertTimeout
        {
            get
            {
                if (!convertTimeout.HasValue)
                {
                    string _txt = ConfigurationManager.AppSettings["ConvertTimeout"];
                    if (String.IsNullOrEmpty(_txt))
                    {
                        throw new ExSys("appSettings - ConvertTimeout not found!");
                    }
                    convertTimeout = Int32.Parse(_txt);
                }
                return convertTimeout.Value;
            }
        }

        public static string WatchFolder
        {
            get
            {
                if (String.IsNullOrEmpty(watchFolder))
                {
                    // The path is cached after the first call, but the existence check below runs
                    // on every call, so a folder deleted later is recreated.
                    string _f = Path.Combine(FileHelper.AssemblyFolder, @"Tasks\DocumentConvert");
                    if (!Directory.Exists(_f))
                    {
                        FileHelper.CreateFolder(_f);
                    }
                    watchFolder = _f;
                }

                if (!Directory.Exists(watchFolder))
                {
                    FileHelper.CreateFolder(watchFolder);
                }
                return watchFolder;
            }
        }

        public static string ErrorFolder
        {
            get
            {
                // Nothing is cached here: the path is rebuilt and CreateFolder called on each
                // access.
                var _f = Path.Combine(FileHelper.AssemblyFolder, "DocmentError");
                FileHelper.CreateFolder(_f);
                return _f;
            }
        }
        public static string Ver { get { return Common.Version; } }

        /// <summary>
        /// 删除2天前LOG
        /// </summary>
        static void DeleteLogFolder()
        {
            try
            {
                string _path = Path.Combine(FileHelper.AssemblyFolder, "Logs");
                if (!Directory.Exists(_path))
                {
                    return;
                }
                // Searches Logs and all its subfolders.
                string[] _files = Directory.GetFiles(_path, "*.log", SearchOption.AllDirectories);
                string _filename;
                int _year, _mon, _day;
                foreach (var _f in _files)
                {
                    try
                    {
                        _filename = Path.GetFileNameWithoutExtension(_f);
                        _year = 0;
                        _mon = 0;
                        _day = 0;
                        // Removing hyphens makes both hyphenated and compact year-month-day names
                        // start with eight digits: four for the year, two for the month, two for
                        // the day.
                        if (_filename.Contains("-"))
                        {
                            _filename = _filename.Replace("-", "");
                        }
                        // A name shorter than eight characters makes Substring throw, and an
                        // impossible month or day makes the DateTime constructor throw; the inner
                        // catch skips that file and the loop goes on.
                        Int32.TryParse(_filename.Substring(0, 4), out _year);
                        Int32.TryParse(_filename.Substring(4, 2), out _mon);
                        Int32.TryParse(_filename.Substring(6, 2), out _day);
                        if (_year == 0 || _mon == 0 || _day == 0)
                        {
                            continue;
                        }
                        // The name's date counts as midnight, so a file is deleted once more than
                        // two full days have passed since that midnight in local time.
                        TimeSpan _span = DateTime.Now - new DateTime(_year, _mon, _day);
                        if (_span.TotalDays <= 2)
                        {
                            continue;
                        }
                        FileHelper.DeleteFile(_f);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// 注册表检查
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="exePath">Value</param>
        public static void CheckRegister(string key, string exePath)
        {
            try
            {
                // Removes the value named key from the current user's Run key, the list of
                // programs Windows starts at logon. CreateSubKey opens the key or creates it,
                // DeleteValue with false does not throw when the value is absent, and any other
                // error is swallowed.
                RegistryKey _currentUser = Registry.CurrentUser;
                RegistryKey _autoReg = _currentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"); //随windows自动启动的注册表
                _autoReg.DeleteValue(key, false);
                _autoReg.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// 添加注册表
        /// </summary>
        /// <param name="reg"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        public static void AddRegistry(RegistryKey reg, string key, string value)
        {
            // An existing string value that matches case-insensitively is left alone; an existing
            // value of another kind or content is replaced by value as a REG_SZ string, and a
            // missing value is created the same way.
            if (reg.GetValue(key) != null)
            {
                string _old = reg.GetValue(key).ToString();
                RegistryValueKind valueKind = reg.GetValueKind(key);
                if (valueKind == RegistryValueKind.String && _old.ToLower() == value.ToLower())
                {
                    return;
                }
                reg.SetValue(key, value, RegistryValueKind.String);
            }
            else
            {
                reg.SetValue(key, value, RegistryValueKind.String);
            }

        }
    }
}
