// Stand-in for the host SDK's stream monitor (BriviRa.StreamingSdk.StreamMonitor): polls every
// Interval ms while started, through the fetch handler and CheckStreamStatus, and keeps the viewer
// figures and the properties the add-in sets for the host.
using System;
using System.Collections.Generic;
using System.Threading;
using BriviRa.Quamelix.AddinFramework;

namespace BriviRa.StreamingSdk
{
	public class StreamMonitor : IStreamStat, IDisposable
	{
		public delegate void FetchChannelMetricsDelegate();

		protected int _viewers, _maxViewers, _totalViewers;

		FetchChannelMetricsDelegate fetchHandler;
		Timer timer;

		/// <summary>Polling period in milliseconds.</summary>
		public int Interval { get; set; } = 15000;

		public int Viewers => _viewers;
		public int MaxViewers => _maxViewers;
		public int TotalViewers => _totalViewers;

		/// <summary>Set while an ad break runs.</summary>
		public bool IsAdsRunning { get; set; }
		/// <summary>Whether the viewer count is kept from the host (the user chose not to show it).</summary>
		public bool HideViewerCount { get; set; }

		/// <summary>Set once the monitor asked the host to stop the stream.</summary>
		public bool StopRequested { get; private set; }

		/// <summary>Properties the add-in sets for the host (ads state and the like).</summary>
		public readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

		public void SetFetchChannelMetricsHandler(FetchChannelMetricsDelegate handler)
		{
			fetchHandler = handler;
		}

		public void SetProperty<T>(string name, T value)
		{
			lock (Properties) Properties[name] = value;
		}

		public virtual void Start()
		{
			timer?.Dispose();
			timer = new Timer(_ => Poll(), null, 0, Interval);
		}

		public void Stop()
		{
			timer?.Dispose();
			timer = null;
		}

		/// <summary>One poll: the figures are fetched, then the add-in says whether the stream must stop.</summary>
		public void Poll()
		{
			try
			{
				fetchHandler?.Invoke();
				CheckStreamStatus(out var stop);
				if (stop)
				{
					StopRequested = true;
					Stop();
				}
			}
			catch (Exception ex)
			{
				Utils.LogException(ex, "Stream monitor poll failed");
			}
		}

		public virtual void CheckStreamStatus(out bool stopStream)
		{
			stopStream = false;
		}

		public void Dispose() => Stop();
	}
}
