/*
 * Creates a live video through the Api and splits its ingest URL into the server address and the
 * stream key a broadcaster needs. Fill then reads the video again to get its share link and time
 * limit. When a place is given, a follow-up update call attaches it to the video.
 */
using System;
using FacebookLive.ApiBase;

namespace FacebookLive
{
    public class StreamDetails
    {
        internal string RtmpUrl;
        internal string StreamName;
        internal string ShareLink;
        internal int TimeLimit;

        public StreamDetails()
        {
            this.RtmpUrl = this.StreamName = this.ShareLink = null;
            this.TimeLimit = 0;
        }

        public bool Fill(string accessToken, string userId, bool isPublish, string title, string description, string privacy, string streamType, string minAge, string maxAge, string gender, string location, string contentTags, string place, bool useRtmps, string game_specs, string game_id, out LiveVideo liveVideo, int? planned_start_time = null, string customProfileImage = null)
        {
            liveVideo = null;

            // Stays false only when the token or the user id is empty. Once the create call
            // returns, Fill reports true even if the URL could not be split.
            bool ret = false;

            if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(userId))
            {
                try
                {
                    liveVideo = Api.CreateLiveVideo(accessToken, userId, isPublish, title, description, privacy, streamType, minAge, maxAge, gender, location, contentTags, game_specs, game_id, planned_start_time, customProfileImage);

                    // divide url to rtmpUrl & streamName
                    const string RtmpStart = "/rtmp/";
                    string[] splittedUrl = (useRtmps ? liveVideo.secure_stream_url : liveVideo.stream_url).Split(new string[] { RtmpStart }, StringSplitOptions.None);

                    if (splittedUrl.Length == 2)
                    {
                        this.RtmpUrl = splittedUrl[0] + RtmpStart;
                        this.StreamName = splittedUrl[1];

                        // fetch the current video time limit & share link

                        liveVideo = Api.GetLiveVideo(accessToken, liveVideo.id);
                        this.ShareLink = "https://www.facebook.com" + liveVideo.permalink_url;
                        // Manual mode has no countdown, so the limit is set to the largest int.
                        this.TimeLimit = liveVideo.is_manual_mode ? int.MaxValue : liveVideo.seconds_left;
                    }

                    Utility.WriteToDebugView($"liveVideo.id={liveVideo.id}, seconds_left={liveVideo.seconds_left}");

                    if (!string.IsNullOrEmpty(place))
                    {
                        Api.UpdateFacebookObject(accessToken, liveVideo.id, "&place=" + place);
                    }

                    ret = true;
                }
                catch (ApiException ex)
                {
                    // Only ApiException is caught here; other exceptions pass through uncaught.
                    throw ex;
                }
            }

            return ret;
        }
    }
}
