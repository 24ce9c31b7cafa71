/*
 * Checks App's settings, log cleanup and registry helpers against the program's own folders and
 * the current user's registry, so each test writes real files and keys.
 */
using DocumentConvert;
using Microsoft.Win32;
using RendaDex.Media.Constant;
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace DocumentConvert.Tests
{
    public class AppTests
    {
        [Fact]
        public void DB_UrlComesFromServerConfiguration()
        {
            // Under Mono the first SOAP client swaps in System.Web's configuration, after which
            // appSettings read empty: App reads and caches its settings before that, as the
            // program does.
            Assert.True(App.Interval > 0 && App.ConvertTimeout > 0);
            // The URL is built from the address and port in ServerConfiguration.xml plus the
            // service path.
            Assert.Equal("http://127.0.0.1:8080/Services/DBService.asmx", App.DB.Url);
        }

        [Fact]
        public void DeleteLogFolder_DeletesOnlyLogsOlderThanTwoDays()
        {
            var _folder = Path.Combine(FileHelper.AssemblyFolder, "Logs", "Tests");
            FileHelper.DeleteFolder(_folder);
            Directory.CreateDirectory(_folder);
            // A log from three days back is past the two-day limit, while today's log and names
            // that are not dates must survive.
            var _old = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd") + ".log";
            var _kept = new[] { DateTime.Now.ToString("yyyy-MM-dd") + ".log", "abc.log", "notadate.log" };
            foreach (var _name in _kept)
            {
                File.WriteAllText(Path.Combine(_folder, _name), "");
            }
            File.WriteAllText(Path.Combine(_folder, _old), "");

            // DeleteLogFolder is private and static, so it is found by name and invoked with no
            // instance and no arguments.
            typeof(App).GetMethod("DeleteLogFolder", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.False(File.Exists(Path.Combine(_folder, _old)));
            foreach (var _name in _kept)
            {
                Assert.True(File.Exists(Path.Combine(_folder, _name)), _name);
            }
        }

        [Fact]
        public void Registry_CheckRegisterRemovesRunValueAndAddRegistryWritesStrings()
        {
            const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            using (var _run = Registry.CurrentUser.CreateSubKey(Run))
            {
                _run.SetValue("DocumentConvert.Tests", "x");
            }
            // The Run value is set beforehand so that its removal can be seen, and CheckRegister
            // is given the test's own name.
            App.CheckRegister("DocumentConvert.Tests", "x");
            using (var _run = Registry.CurrentUser.OpenSubKey(Run))
            {
                Assert.Null(_run.GetValue("DocumentConvert.Tests"));
            }

            using (var _key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\DocumentConvert.Tests"))
            {
                App.AddRegistry(_key, "Path", @"C:\A");
                // A second write that differs only in case keeps the first value, so the
                // comparison ignores case.
                App.AddRegistry(_key, "Path", @"c:\a");
                Assert.Equal(@"C:\A", _key.GetValue("Path"));

                _key.SetValue("Number", 1, RegistryValueKind.DWord);
                // A DWord value is rewritten as a string even when it reads as the same number.
                App.AddRegistry(_key, "Number", "1");
                Assert.Equal(RegistryValueKind.String, _key.GetValueKind("Number"));
            }
        }
    }
}
