using RendaDex.Media.Constant;
using System;
using System.ServiceProcess;
using System.Threading;

namespace DocumentConvert
{
    /// <summary>
    /// The -S service: converts the task folder every App.Interval milliseconds, one pass at a time.
    /// </summary>
    class WindowsService : ServiceBase
    {
        readonly object _lock = new object();
        Timer timer;

        public WindowsService()
        {
            ServiceName = App.AppName_DocumentConvert;
        }

        protected override void OnStart(string[] args)
        {
            lock (_lock)
            {
                timer = new Timer(Run, null, App.Interval, Timeout.Infinite);
            }
        }

        protected override void OnStop()
        {
            lock (_lock)
            {
                timer.Dispose();
                timer = null;
            }
        }

        /// <summary>
        /// The next pass is armed only when this one has ended.
        /// </summary>
        void Run(object state)
        {
            try
            {
                ConvertHelper.ConvertWatchFolder();
            }
            catch (Exception ex)
            {
                NTrace.LogAppError(App.AppName_DocumentConvert, ex);
            }
            finally
            {
                lock (_lock)
                {
                    if (timer != null)
                    {
                        timer.Change(App.Interval, Timeout.Infinite);
                    }
                }
            }
        }
    }
}
