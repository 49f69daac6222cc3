namespace FacebookLive
{
    using System.Collections.Generic;
    using System.Drawing;
    using BriviRa.Quamelix.AddinFramework;

    public sealed partial class StreamPopup
    {
        public delegate void LiveVideoEventHandler(object sender, LiveVideoEventArgs e);

        /// <summary>The dialog before going live, and the one managing scheduled live videos.</summary>
        public const string MODE_PRESTREAM = "prestream";
        public const string MODE_MANAGE = "manage";

        private FacebookLiveProps _parent;
        private FacebookLiveAuth _auth;
        private string _mode;
        private Rectangle _parentRect;
        private PreBroadcastParams _pbparams;
        /// <summary>The target's saved live videos offered in the dialog.</summary>
        private List<LiveVideo> _liveVideos;
        private string _postAs2;
        private string _postAsLabel;
        private StartStreamArgs args;
        private System.Threading.Timer firstLoadDelayTimer;
        private List<FacebookCountry> countriesList;
        /// <summary>The page's parameters (query string) of the call that closed the dialog with OK.</summary>
        internal string returnParams;
        private LiveVideo selectedLive;
        /// <summary>The cover image's address and type.</summary>
        private string imageFilename;
        private string imageMimeType;
        private bool isDialogEntered;
        private bool? isCoverImageAsUrl;
        private System.ComponentModel.IContainer components = null;
    }
}
