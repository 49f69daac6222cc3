using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>Helpers of the add-ins' forms: running on a control's thread, and an exception's messages as one text.</summary>
	public static class Utility
	{
		/// <summary>Runs the action on the control's thread, waiting for it.</summary>
		public static void InvokeIfRequired(Control control, Action action)
		{
			QuameLix.ControlLibrary.Extensions.ControlExtensions.InvokeIfRequired(control, action);
		}

		/// <summary>Runs the action on the control's thread later (at once when its window is not made yet).</summary>
		public static void BeginInvokeIfRequired(Control control, Action action)
		{
			QuameLix.ControlLibrary.frmEx.BeginInvokeIfRequired(control, action);
		}

		/// <summary>The messages of the exception and of its inner exceptions, one a line, each once.</summary>
		public static string GetExceptionMessages(Exception ex)
		{
			var messages = new List<string>();
			for (var e = ex; e != null; e = e.InnerException)
			{
				if (e is AggregateException ae && ae.InnerExceptions.Count > 1)
				{
					foreach (var inner in ae.InnerExceptions)
						messages.Add(GetExceptionMessages(inner));
					break;
				}
				if (!string.IsNullOrEmpty(e.Message) && !messages.Contains(e.Message))
					messages.Add(e.Message);
			}
			return string.Join(Environment.NewLine, messages);
		}
	}
}
