using System.Windows.Forms;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>The machine's performance assessment; without scores every format counts as capable.</summary>
	public class WinSPR
	{
		public bool IsFpsCapable(decimal fps, int width, int height) => true;
	}

	public class BWTestConnectionEventArgs
	{
		public bool Connected { get; set; }
		/// <summary>Time spent connecting so far, in milliseconds.</summary>
		public int ConnectionPollMs { get; set; }
	}

	public class BWTestPollEventArgs
	{
		/// <summary>Time spent sending so far, in milliseconds.</summary>
		public int TestingPollMs { get; set; }
		public long AvgSendBytesPerSec { get; set; }
	}

	public class BWTestResult
	{
		public double AvgSendKilobitsPerSecond { get; set; }
	}

	public class CpuTestSampleEventArgs
	{
		public int SamplingCount { get; set; }
		public float CpuTotalPercent { get; set; }
		public float CpuEncodingPercent { get; set; }
	}

	/// <summary>A CPU test: the machine's load, and the load of encoding a 960x540 stream at 30 fps, in percent.</summary>
	public class CpuTestResult
	{
		public float total { get; set; }
		public float encoding { get; set; }
	}

	/// <summary>A hotkey the host assigned (e.g. to a channel's ad break).</summary>
	public class HotKey
	{
		public Keys Keys { get; set; }

		public string ToDisplayString() => new KeysConverter().ConvertToString(Keys);
	}
}
