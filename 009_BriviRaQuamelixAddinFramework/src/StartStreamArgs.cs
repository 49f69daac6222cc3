using System;
using System.Collections.Generic;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>
	/// What the host hands an add-in for one start of a stream, and what the add-in hands back: the channel, the
	/// RTMP URL and key, the share link, and the state of the ingest choice by ping test.
	/// </summary>
	public class StartStreamArgs
	{
		public Channel Channel { get; set; }

		/// <summary>The properties form the stream was started from; GetParentProps returns it.</summary>
		public ChannelProps ParentProps { get; set; }

		public string RtmpUrl { get; set; }
		public string StreamName { get; set; }
		public string ShareLink { get; set; }
		public string FlashUserAgent { get; set; }
		public Exception Exception { get; set; }
		public bool Cancel { get; set; }
		public bool xsplitbwtest { get; set; }
		public bool devDebug { get; set; }
		public bool pvDebug { get; set; }
		public int MaxRtmpResponseTime { get; set; }
		/// <summary>Start without the pre-stream page, with the saved stream info.</summary>
		public bool SuppressPrestreamDialog { get; set; }
		/// <summary>Set by the add-in when the channel changed and the host should save it.</summary>
		public bool SaveChannelChanges { get; set; }
		public Dictionary<string, string> ExtraMeta { get; } = new Dictionary<string, string>();

		// ingest choice
		public Dictionary<string, string> Ingests { get; set; }
		public string AutoIngestName { get; set; }
		public string AutoIngestUrl { get; set; }
		public long AutoIngestTime { get; set; }
		public long AutoIngestElapsedTime { get; set; }
		public ushort PingTimeout { get; set; }
		public int PingInterval { get; set; }
		public int PingMaxSamples { get; set; }
		public string[][] PingTable { get; set; }
		public DisplayStore PingData { get; set; }
		public Action<StartStreamArgs> Callback { get; set; }
		public Action<StartStreamArgs> AutoIngestElapsedCallback { get; set; }

		public ChannelProps GetParentProps() => ParentProps;

		/// <summary>Takes an ingest out of the list offered for the ingest choice.</summary>
		public void IngestsRemove(string name) => Ingests?.Remove(name);

		/// <summary>A copy of these arguments (the collections are shared).</summary>
		public StartStreamArgs Clone() => (StartStreamArgs)MemberwiseClone();
	}
}
