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
		// Poll runs on the timer's thread and on callers' threads (tests poll explicitly): one poll at
		// a time, so a poll that read the figures earlier cannot write them after a later one.
		readonly object pollLock = new object();

		/// <summary>Polling period in milliseconds.</summary>
		public int Interval { get; set; } = 15000;

		public int Viewers => _viewers;
		public int MaxViewers => _maxViewers;
		public int TotalViewers => _totalViewers;


		/// <summary>Set once the monitor asked the host to stop the stream.</summary>
		public bool StopRequested { get; private set; }

		/// <summary>Properties the add-in sets for the host (ads state and the like).</summary>
		public readonly MonitorProperties Properties = new MonitorProperties();

		/// <summary>Whether the host hides the viewer count (then no figures are fetched).</summary>
		public bool HideViewerCount { get; set; }

		/// <summary>Set while an ad break plays.</summary>
		public bool IsAdsRunning { get; set; }

		public void SetFetchChannelMetricsHandler(FetchChannelMetricsDelegate handler)
		{
			fetchHandler = handler;
		}

		public void SetProperty<T>(string name, T value)
		{
			Properties.Set(name, value);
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
			lock (pollLock)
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
		}

		public virtual void CheckStreamStatus(out bool stopStream)
		{
			stopStream = false;
		}

		public void Dispose() => Stop();
	}

	/// <summary>The monitor's properties by name, with typed setters.</summary>
	public class MonitorProperties : Dictionary<string, object>
	{
		public void SetDataProperty(string name, byte[] value) => Set(name, value);

		public void SetIntegerProperty(string name, int value) => Set(name, value);

		public void SetDateTimeProperty(string name, DateTime value) => Set(name, value);

		internal void Set(string name, object value)
		{
			lock (this) this[name] = value;
		}
	}
}
