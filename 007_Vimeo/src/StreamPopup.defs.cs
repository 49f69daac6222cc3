namespace Vimeo
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Web.Script.Serialization;

    public sealed partial class StreamPopup
    {
        #region Fields

        private Props parent;
        private Auth auth;
        private Rectangle _parentRect;
        /// <summary>What the page was sent, kept to look up the event it starts with.</summary>
        private PrestreamParams pbp;
        private System.Threading.Timer firstLoadDelayTimer;
        private JavaScriptSerializer javascriptSerializer;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Properties

        public string StreamTitle { get; set; }

        public string EventTitle { get; set; }

        /// <summary>The chosen live event's id, or "new".</summary>
        public string EventId { get; set; }

        /// <summary>"rtmps", "rtmp" or "srt".</summary>
        public string IngestionType { get; set; }

        /// <summary>"prestream" before going live, "editchannel" from the properties form.</summary>
        public string Mode { get; set; }

        public bool HasDelay { get; set; }

        public bool AlwaysUseThisInfo { get; set; }

        public bool SrtEncrypted { get; set; }

        // The chosen existing event as it was listed.
        public string OriginalEventTitle { get; set; }

        public string OriginalStreamTitle { get; set; }

        public string SrtLink { get; set; }

        public string SrtPassphrase { get; set; }

        #endregion

        /// <summary>The page's stream info and the events it offers.</summary>
        internal partial class PrestreamParams
        {
            public string service;
            public List<string> ingestionTypes;
            public string streamTitle;
            public string title;
            public List<EventParam> liveEvents;
            public bool hasDelay;
            public string mode;
            public bool useStreamInfo;
            public string id;
        }

        /// <summary>One live event as the page lists it.</summary>
        internal partial class EventParam
        {
            private string _ingestionType;
            public string id;
            public string liveEvent;
            public string title;
            public string streamTitle;
            public string srtLink;
            public string srtPassphrase;
            public bool srtEncryptionEnabled;
        }
    }
}
