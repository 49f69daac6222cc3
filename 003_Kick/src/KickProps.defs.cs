/*
 * Part of the channel properties form holding its state: config caches and limits shared by every
 * instance, plus each form's auth helper, monitor and two extra buttons.
 */
namespace Kick
{
	using System;
	using System.Windows.Forms;

	public partial class Props
	{
		#region Fields

		private static Boolean? _isVbrSupported = null;
		private static Boolean? _useH264VideoCodecsOnly = null;
		private static Int32? _maxBitrateUpperLimit = null;
		/// <summary>
		/// Filled as a side effect of reading MaxStreamableResolution.
		/// </summary>
		internal static Int32 MaxStreamableResolutionWidth, MaxStreamableResolutionHeight;
		private static Int32? _maxStreamableResolution;

		private StreamMonitor monitor = null;
		internal Auth auth;

		private System.ComponentModel.IContainer components = null;

		// Child controls
		private Button btnAuthorize;
		private Button btnSetStreamInfo;

		#endregion
	}
}
