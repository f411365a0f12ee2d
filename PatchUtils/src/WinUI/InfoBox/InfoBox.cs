using System;
using System.Windows.Forms;

namespace PatchUtils.WinUI.InfoBox
{
	/// <summary>
	/// Modal message boxes for the patch programs.
	/// </summary>
	public static class InfoBox
	{
		private const string ErrorCaption = "Помилка";

		/// <summary>
		/// Shows the exception's message in a modal error box owned by owner, which may be null.
		/// Called from another thread with a control as owner, it shows the box on that control's
		/// thread.
		/// </summary>
		public static void ShowError(IWin32Window owner, Exception exception)
		{
			var control = owner as Control;
			if (control != null && control.InvokeRequired)
			{
				control.Invoke(new Action(() => ShowError(owner, exception)));
				return;
			}
			MessageBox.Show(owner, exception == null ? null : exception.Message, ErrorCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
