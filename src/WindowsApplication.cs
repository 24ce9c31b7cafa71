/*
 * Shows a window whose timer, started once the form loads, converts the watch folder on each tick
 * and appends every result line to a list that fills the window.
 */
using System;
using System.Windows.Forms;

namespace DocumentConvert
{
    /// <summary>
    /// The desktop window: lists the result of each PDF that the timer converts.
    /// </summary>
    class WindowsApplication : Form
    {
        readonly ListBox list = new ListBox();
        readonly Timer timer = new Timer();

        public WindowsApplication()
        {
            Text = String.Format("{0} {1}", App.AppName_DocumentConvert, App.Ver);
            list.Dock = DockStyle.Fill;
            Controls.Add(list);
            timer.Interval = App.Interval;
            timer.Tick += timer_Tick;
            Load += WindowsApplication_Load;
        }

        void WindowsApplication_Load(object sender, EventArgs e)
        {
            App.CheckRegister(App.AppName_DocumentConvert, Application.ExecutablePath);
            timer.Start();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            // The Forms timer ticks on the UI thread, so a pass blocks the window until all its
            // PDFs are done, and ticks cannot overlap.
            foreach (var _line in ConvertHelper.ConvertWatchFolder())
            {
                list.Items.Add(_line);
            }
        }
    }
}
