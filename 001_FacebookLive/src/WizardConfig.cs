using System;
using System.Collections.Generic;
using BriviRa.Quamelix.AddinFramework;

namespace FacebookLive
{
    /// <summary>
    /// What the easy-setup page shows and sends back (sent to it as JSON).
    /// </summary>
    public class WizardConfig
    {
        public string state, fullname, social, post_as, post_to, encoder, format, format_threshold;
        public int max_bitrate, progress, bitrate, min_bitrate, isStreaming, bitrate_threshold, recommended_bitrate;
        public int page_permission, event_permission, group_permission;
        public long test_timestamp;
        public bool save_video;
        public Dictionary<string, string> formatlist, encoderlist, pagelist, grouplist, eventlist;

        /// <summary>
        /// The page's names of the post targets.
        /// </summary>
        static readonly Dictionary<PostOnEnum, string> PostTo = new Dictionary<PostOnEnum, string>
        {
            { PostOnEnum.USER_WALL, "user" }, { PostOnEnum.PAGE_WALL, "page" }, { PostOnEnum.GROUP_WALL, "group" }, { PostOnEnum.EVENT, "event" },
        };

        public void SetPostToString(PostOnEnum postOn)
        {
            post_to = PostTo.TryGetValue(postOn, out var name) ? name : PostTo[PostOnEnum.USER_WALL];
        }

        public PostOnEnum GetPostOnValue()
        {
            foreach (var kv in PostTo)
                if (kv.Value == post_to)
                    return kv.Key;
            return PostOnEnum.UNKNONWN;
        }

        /// <summary>
        /// The post-as list's key ("owner|target") of the chosen target: the user posts on the own wall, in groups
        /// and events; a page posts on itself.
        /// </summary>
        public string GetPostAsValue(string userId, PostOnEnum postOn)
        {
            switch (postOn)
            {
                case PostOnEnum.USER_WALL: return userId + "|" + userId;
                case PostOnEnum.PAGE_WALL: return post_as + "|" + post_as;
                default: return userId + "|" + post_as;
            }
        }
    }

    /// <summary>
    /// The last bandwidth and CPU test, kept in the profile as JSON.
    /// </summary>
    public class TestResult
    {
        public DateTime TestTimeStamp { get; set; }
        public int audio_bitrate { get; set; }
        public int bitrate { get; set; }
        public int recommended_bitrate { get; set; }
        public CpuTestResult cpu { get; set; }
        public int resfpsindex { get; set; }
        public string encoder { get; set; }
    }
}
