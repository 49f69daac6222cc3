namespace Kick
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Web.Script.Serialization;

    public sealed partial class StreamPopup
    {
        #region Fields

        /// <summary>Title offered when the channel has none saved.</summary>
        private const string DEFAULT_TITLE = "Live on Kick";

        /// <summary>Category search text whose first result is offered when none is saved.</summary>
        private const string DEFAULT_CATEGORY = "Just Chatting";

        private Props _parent;
        private Auth _auth;
        private Rectangle _parentRect;
        private System.Threading.Timer firstLoadDelayTimer;
        private JavaScriptSerializer javascriptSerializer;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Properties

        public string Title { get; set; }

        public string CategoryId { get; set; }

        /// <summary>"prestream" before going live, "editchannel" from the properties form.</summary>
        public string Mode { get; set; }

        public bool AlwaysUseThisStreamInfo { get; set; }

        public IEnumerable<string> Tags { get; set; }

        /// <summary>Whether the page changed any of the values it was given.</summary>
        public bool HasChanges { get; set; }

        #endregion
    }
}
