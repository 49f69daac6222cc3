/*
 * Defines plain data-holder types for live-event settings: a live event's fields, a category's id
 * and title, and a set of pre-broadcast parameters that can be copied. They hold values only, and
 * no method here reads or validates them.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace YouTubeLive
{
    public class Api
    {
        public class LiveEvent
        {
            public string id;
            public string title;
            public string description;
            public string tags;
            public string dateStart;
            public string dateEnd;
            public bool enable360video;
            public string latencyPreference;
            public bool enableDvr;
            public bool useBackupServer;
            public bool manualTransition;
            public string category;
            public string privacy;
            public bool scheduled;
            /// <summary>
            /// The @ prefix lets the C# keyword default be used as a field name.
            /// </summary>
            public bool @default;
            public string ingestionType;
            public bool endStreamEvent;
        }

        public class Category
        {
            public int id;
            public string title;
        }

        public class PreBroadcastParams : ICloneable
        {
            public string service = string.Empty;
            public List<LiveEvent> liveEvents = new List<LiveEvent>();
            /// <summary>
            /// Each new instance starts with these three ingestion types, while categories stays
            /// null until something assigns it.
            /// </summary>
            public List<string> ingestionTypes = new List<string> { "rtmp", "rtmps", "srt" };
            public List<Category> categories;
            public bool hasDelay;
            public bool useStreamInfo;
            public string mode;
            public bool enableClosedCaption;


            /// <summary>
            /// MemberwiseClone copies field values only, so a clone shares the same liveEvents,
            /// ingestionTypes and categories lists with its source, and adding to one instance's
            /// list shows up in the other.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }
    }
}
