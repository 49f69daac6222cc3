using System;
using System.Windows.Forms;

namespace BriviRa.Quamelix.AddinFramework
{
	public static class WinApi
	{
		const uint WM_ACTIVATE = 6;

		/// <summary>
		/// Sends a window message to a form of this program. WM_ACTIVATE with an active state activates the form;
		/// other messages are not handled and answer zero.
		/// </summary>
		public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			if (msg == WM_ACTIVATE && ((long)wParam & 0xffff) != 0 && Control.FromHandle(hWnd) is Form form)
				form.Activate();
			return IntPtr.Zero;
		}
	}
}
