/*
 * Wraps a YouTube live broadcast and, at construction, adds details the broadcast itself does not
 * carry: the video's tags and category from a video lookup, and the ingestion type from the bound
 * live stream. Each lookup runs through oAuthYouTubeLive.watchApiCall, with a Stopwatch passed
 * only when LogApiTimes is set. Failures are logged rather than rethrown, and Tags, Category or
 * IngestionType stay null when a lookup yields nothing.
 */
using Google.Apis.YouTube.v3.Data;
using GoogleServicesAPI;
using GoogleServicesAPI.YouTube;
using BriviRa.Quamelix.AddinFramework;
using System;
using System.Diagnostics;
using System.Linq;

namespace YouTubeLive
{
    public class BroadcastObject
    {
        public LiveBroadcast Broadcast;
        public string Tags;
        public string Category;
        public string IngestionType;

        public BroadcastObject(LiveBroadcast broadcast, YouTubeClient client)
        {
            this.Broadcast = broadcast;

            Google.Apis.YouTube.v3.Data.Video vid = null;
            Exception e = null;
            try
            {
                // The client may record an error in LastException instead of throwing, so the
                // value is captured before the call and compared afterwards, and a changed
                // reference counts as a failure.
                var oldE = client.LastException;
                oAuthYouTubeLive.watchApiCall(oAuthYouTubeLive.LogApiTimes ? new Stopwatch() : null, "GetVideo", () =>
                {
                    vid = client.GetVideo(Broadcast.Id);
                });
                if (oldE != client.LastException) { e = client.LastException; }
            }
            catch (Exception x)
            {
                e = x;
            }
            if (e != null)
            {
                Utils.LogException(e, "YouTubeClient.GetVideo failed");
            }
            if (vid != null)
            {
                var vs = vid.Snippet;
                if (vs != null)
                {
                    var tags = vs.Tags;
                    // Tags arrive as a list and are stored as one comma-joined string, so
                    // ["music","live"] becomes "music,live"; a missing list stays null rather than
                    // becoming an empty string.
                    this.Tags = tags == null ? null : string.Join(",", tags.ToArray());
                    this.Category = vs.CategoryId;
                }
            }

            System.Collections.Generic.IEnumerable<LiveStream> liveStreams = null;
            try
            {
                var oldE = client.LastException;
                oAuthYouTubeLive.watchApiCall(oAuthYouTubeLive.LogApiTimes ? new Stopwatch() : null, "GetLiveStream", () =>
                {
                    // The stream is looked up by the id bound to the broadcast, so a broadcast
                    // without ContentDetails fails inside the try and is logged.
                    var id = broadcast.ContentDetails.BoundStreamId;
                    liveStreams = client.GetLiveStreams(new[] { id });
                });
                if (oldE != client.LastException) { e = client.LastException; }
            }
            catch (Exception x)
            {
                e = x;
            }
            if (e != null)
            {
                Utils.LogException(e, "YouTubeClient.GetVideo failed");
            }
            if (liveStreams != null)
            {
                // Only the first returned stream is used; an empty result gives null, which leaves
                // IngestionType unset.
                var liveStream = liveStreams.ElementAtOrDefault(0);
                if (liveStream != null)
                {
                    this.IngestionType = liveStream.Cdn.IngestionType;
                }
            }
        }
    }
}
