using System;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>The host program that loads the add-ins.</summary>
	public interface IAddinHost
	{
		/// <summary>Calls one of the host's functions by name (e.g. "getmainform", "showgrowlnotice").</summary>
		object CallFunction2(string name, params object[] args);

		/// <summary>One of the host's properties as text, e.g. "resolution" ("1920,1080") or "isstreaming".</summary>
		string GetProperty(string name);

		/// <summary>The data the host keeps for a profile key.</summary>
		string LoadShareServiceData(string key);

		void StoreShareServiceData(string key, string data);

		/// <summary>Whether the user holds a licence of the host (paid features check it).</summary>
		bool HasLicense();

		/// <summary>Whether the host runs its bandwidth test on its own test server, not on the service's.</summary>
		bool UseNewBWTest();
		/// <summary>The folder of the host's localization resources (the add-ins' *.resources files).</summary>
		string LocalizationPath { get; }
		/// <summary>The machine's performance rating (what frame rates it can encode).</summary>
		WinSPR GetWeiScore();

		/// <summary>The output resolutions the user chose in the host's settings.</summary>
		ResolutionList SelectedResolutions { get; }

		/// <summary>
		/// Streams test data to the channel's ingest: connects (polling every connPollMs, up to connTimeoutMs), then
		/// sends for durationMs, reporting every pollMs; the result is the average upload rate.
		/// </summary>
		BWTestResult StartBWTest(Channel channel, int connPollMs, int connTimeoutMs, int pollMs, int durationMs, Action<BWTestConnectionEventArgs> onConnection, Action<BWTestPollEventArgs> onPoll);

		/// <summary>Samples the machine's CPU load and the cost of encoding, the given number of times.</summary>
		CpuTestResult DoCpuTest(int samples, Action<CpuTestSampleEventArgs> onSample);

		/// <summary>Shows a passing notice; kind is e.g. "warning".</summary>
		void ShowGrowlNotification(string text, string title, string kind);

		/// <summary>Whether a hardware encoder of that name (e.g. "NVENC H.264") is on this machine.</summary>
		bool IsHwEncoderAvailable(string encoderName);
	}

	/// <summary>A stream's statistics source (the add-in's stream monitor) as the host reads it.</summary>
	public interface IStreamStat
	{
		int Viewers { get; }

		int MaxViewers { get; }

		int TotalViewers { get; }

		void Start();

		void Stop();
	}

	/// <summary>A service's auth object.</summary>
	public interface IAuth
	{
	}
}
