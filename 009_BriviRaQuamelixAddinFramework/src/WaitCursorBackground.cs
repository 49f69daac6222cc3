/*
 * Shows the app-starting cursor while an instance lives, and restores the earlier cursor on
 * Dispose.
 */
using System;
using System.Windows.Forms;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>Shows the busy-in-background cursor until disposed.</summary>
	public class WaitCursorBackground : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so this captures the cursor before
		/// it is changed.
		/// </summary>
		readonly Cursor previous = Cursor.Current;

		public WaitCursorBackground()
		{
			Cursor.Current = Cursors.AppStarting;
		}

		public void Dispose()
		{
			Cursor.Current = previous;
		}
	}
}
