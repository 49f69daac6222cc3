namespace YouTubeLive
{
    using System;
    using System.Drawing;
    using BriviRa.Quamelix.AddinFramework;

    public sealed partial class StreamPopup2
    {
        #region Fields

        private frmYouTubeLive _parent;
        private oAuthYouTubeLive _auth;
        private IAddinHost _host;
        private Rectangle _parentRect;
        private StartStreamArgs args;
        private Api.PreBroadcastParams _pbparams;
        private System.Threading.Timer firstLoadDelayTimer;
        private System.ComponentModel.IContainer components = null;

        // The values the page shows and sends back on start-broadcast.
        private string id, title, description, tags, category, privacy, latencyPreference, dateStart, dateEnd;
        private bool enableDvr, useBackupServer, enable360Video, manualTransition;
        private DateTime dateEnd2;
        private double durationHour, durationMin;

        private static float? liveAgeDays;

        #endregion

        #region Properties

        /// <summary>Whether the channel streams with a delay (the page then warns about low latency).</summary>
        public bool HasDelay { get; set; }

        /// <summary>Start with the saved info without showing the page ("always use this info").</summary>
        public bool AlwaysUseThisInfo { get; set; }

        public bool EnableClosedCaption { get; set; }

        /// <summary>Complete the broadcast when the stream stops.</summary>
        public bool AutoEndLive { get; set; }

        /// <summary>"prestream" before going live, "editchannel" from the properties form.</summary>
        public string Mode { get; set; }

        /// <summary>"rtmp", "rtmps" or "srt".</summary>
        public string IngestionType { get; set; }

        /// <summary>The thumbnail image file for the broadcast, or null.</summary>
        public string ThumbnailFile { get; set; }

        #endregion
    }
}
