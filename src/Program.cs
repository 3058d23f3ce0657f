/*
 * Entry point: sets up WinForms rendering, routes UI-thread exceptions and unhandled AppDomain
 * exceptions to ExceptionHandling.Handler, and then runs the main form, which stays reachable
 * through the static MainForm property.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace TorteVo
{
    static class Program
    {

        private static MainForm mainForm;

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += new ThreadExceptionEventHandler(ExceptionHandling.Handler);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHandling.Handler);
            MainForm = new MainForm();
            Application.Run(MainForm);
        }

        public static MainForm MainForm
        {
            get { return mainForm; }
            set { mainForm = value; }
        }
    }
}
