/*
 * Funnels unhandled exceptions from the app domain, the Windows Forms thread and faulted tasks
 * into one path. That path logs the error to the Windows event log, shows a modal error box and
 * then exits the application. When a main form exists, the box is posted to the form's UI thread;
 * otherwise it is shown at once without an owner.
 */
using System;
using System.Diagnostics;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorteVo
{
    class ExceptionHandling
    {
        internal static void Handler(object sender, UnhandledExceptionEventArgs args)
        {
            Handler((Exception)args.ExceptionObject);
        }

        internal static void Handler(object sender, ThreadExceptionEventArgs e)
        {
            Handler(e.Exception);
        }

        internal static void Handler(Task task)
        {
            if (!task.IsFaulted)
                return;

            // Task.Exception is an AggregateException that wraps the inner errors, and the
            // fallback covers the case where it is null.
            var e = (Exception)task.Exception ?? new InvalidOperationException("Информация об исключении отсутствует.");
            Handler(e);
        }

        internal static void Handler(Exception ex)
        {
            Log(ex);

            var mainForm = Program.MainForm;
            if (object.ReferenceEquals(mainForm, null))
            {
                ShowAndExit(owner: null);
                return;
            }

            mainForm.BeginInvoke(new Action(() => ShowAndExit(mainForm)));
        }

        static void ShowAndExit(Form owner)
        {
            MessageBox.Show(owner, 
							"Необработанная ошибка. Приложение будет закрыто.\n" +
							"Детальная информация об ошибке находится в журнале.", 
							"Атлас Карты тахографа",
							MessageBoxButtons.OK, 
							MessageBoxIcon.Error);

            Application.Exit();
        }

        internal static void Log(Exception ex)
        {
            try
            {
                // If writing under this source raises a SecurityException, both that exception and
                // the original one are written under the Application source instead.
                EventLog.WriteEntry("Zendaren SmartCardReader", ex.ToString(), EventLogEntryType.Error);
            }
            catch (SecurityException e)
            {
                EventLog.WriteEntry("Application", e.ToString(), EventLogEntryType.Error);
                EventLog.WriteEntry("Application", ex.ToString(), EventLogEntryType.Error);
            }
        }

    }
}
