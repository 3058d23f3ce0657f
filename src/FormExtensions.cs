/*
 * Runs an action on a form's UI thread: queued when called off-thread, otherwise run at once.
 */
namespace TorteVo
{
	using System;
	using System.Windows.Forms;

	public static class FormExtensions
	{
		public static void FastBeginInvoke(this Form form, Action action)
		{
			if (form.InvokeRequired)
				form.BeginInvoke(action);
			else
				action.Invoke();
		}
	}
}
