// Stand-in for the YouTube Data API v3 types of Google's YouTube library (Google.Apis.YouTube.v3 and
// .Data), which no registry here serves: the resources the YouTube client hands back, with the
// fields the add-in reads, as the API's JSON names them (read case-insensitively).
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.YouTube.v3
{
	public class LiveBroadcastsResource
	{
		public class ListRequest
		{
			/// <summary>The broadcastStatus filter of liveBroadcasts.list.</summary>
			public enum BroadcastStatusEnum { Active, All, Completed, Upcoming }
		}

		public class TransitionRequest
		{
			/// <summary>The broadcastStatus of liveBroadcasts.transition.</summary>
			public enum BroadcastStatusEnum { Complete, Live, Testing }
		}
	}
}

namespace Google.Apis.YouTube.v3.Data
{
	public class LiveBroadcast
	{
		public string Id { get; set; }
		public LiveBroadcastSnippet Snippet { get; set; }
		public LiveBroadcastStatus Status { get; set; }
		public LiveBroadcastContentDetails ContentDetails { get; set; }
	}

	public class LiveBroadcastSnippet
	{
		public string Title { get; set; }
		public string Description { get; set; }
		public bool? IsDefaultBroadcast { get; set; }
		/// <summary>
		/// Only the raw string form of these timestamps is kept here, whereas the library also
		/// offers parsed forms such as PublishedAtDateTimeOffset beside each one.
		/// </summary>
		[JsonProperty("publishedAt")] public string PublishedAtRaw { get; set; }
		[JsonProperty("scheduledStartTime")] public string ScheduledStartTimeRaw { get; set; }
		[JsonProperty("scheduledEndTime")] public string ScheduledEndTimeRaw { get; set; }
	}

	public class LiveBroadcastStatus
	{
		public string LifeCycleStatus { get; set; }
		public string PrivacyStatus { get; set; }
	}

	public class LiveBroadcastContentDetails
	{
		public string BoundStreamId { get; set; }
		public bool? EnableDvr { get; set; }
		public bool? RecordFromStart { get; set; }
		public MonitorStreamInfo MonitorStream { get; set; }
		public string Projection { get; set; }
		public string LatencyPreference { get; set; }
		public string ClosedCaptionsType { get; set; }
	}

	public class MonitorStreamInfo
	{
		public bool? EnableMonitorStream { get; set; }
	}

	public class LiveBroadcastListResponse
	{
		/// <summary>
		/// The library's list response also carries paging data such as NextPageToken, but this
		/// stub keeps only Items, so no following page can be requested through it.
		/// </summary>
		public IList<LiveBroadcast> Items { get; set; }
	}

	public class LiveStream
	{
		public string Id { get; set; }
		public LiveStreamSnippet Snippet { get; set; }
		public CdnSettings Cdn { get; set; }
	}

	public class LiveStreamSnippet
	{
		public string Title { get; set; }
		[JsonProperty("publishedAt")] public string PublishedAtRaw { get; set; }
	}

	public class CdnSettings
	{
		public string IngestionType { get; set; }
		public string Resolution { get; set; }
		public IngestionInfo IngestionInfo { get; set; }
	}

	public class IngestionInfo
	{
		public string IngestionAddress { get; set; }
		public string BackupIngestionAddress { get; set; }
		public string RtmpsIngestionAddress { get; set; }
		public string RtmpsBackupIngestionAddress { get; set; }
		public string StreamName { get; set; }
		/// <summary>The SRT passphrase of the stream (SRT ingestion only).</summary>
		public string Passphrase { get; set; }
	}

	public class Video
	{
		public VideoSnippet Snippet { get; set; }
		public VideoLiveStreamingDetails LiveStreamingDetails { get; set; }
	}

	public class VideoSnippet
	{
		public IList<string> Tags { get; set; }
		public string CategoryId { get; set; }
	}

	public class VideoLiveStreamingDetails
	{
		public ulong? ConcurrentViewers { get; set; }
	}
}
