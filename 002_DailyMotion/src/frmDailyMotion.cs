using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using BriviRa.StreamingSdk;
using DailyMotion.ApiBase;
using QuameLix.ControlLibrary;
using QuameLix.ControlLibrary.Extensions;

namespace DailyMotion
{
    /// <summary>
    /// The Dailymotion channel's properties form, which the host shows to add or edit a channel: sign-in, the
    /// account's live videos (the channel streams into the one chosen), the ingest servers, the bandwidth test
    /// and the Delete videos form.
    /// </summary>
    public class frmDailyMotion : ChannelPropsForm1
    {
        public static string MenuName = "Dailymotion";

        public static string ServiceName = "Dailymotion";

        /// <summary>Whether going live on a video of the videogames channel first asks for the game's name.</summary>
        public static bool AskForGameName = true;

        internal oAuthDailyMotion oauth;
        string defaultIngestLabel;
        readonly Button btnAuthorize, btnDeleteVideos, btnBwTest;

        public override Guid _serviceId
        {
            get { return new Guid("5D0C4E57-8A1B-4C36-9E2F-7B3A61D0C842"); }
        }

        /// <summary>Live ad breaks (oAuthDailyMotion.ShowAds).</summary>
        public override bool SupportsAds => true;

        public frmDailyMotion(ChannelPropsArgs args)
        {
            _serviceName = ServiceName;
            Text = MenuName;
            RequiresLogin = true;
            isAdding = args.ShowWizardOnLoad;
            Host = args.AddinHost;
            devDebug = args.GetIntegerProperty("devDebug") == 1;
            Channel = args.Channel ?? ChannelDefaults2;
            StreamAuth = oauth = new oAuthDailyMotion(this) { Channel = Channel, Username = Channel.Username };
            if (!string.IsNullOrEmpty(oauth.Username))
                oauth.LoadTokenCredentials();

            // One more row in the channel group: the ingest server.
            grpChannel.Height += 25;
            ClientSize = new Size(ClientSize.Width, ClientSize.Height + 25);
            foreach (Control control in Controls)
                if (control.Top > grpChannel.Top)
                    control.Top += 25;
            txtUsername.ReadOnly = true;
            lblIngest.Location = new Point(5, 68);
            lblIngest.AutoSize = true;
            cboIngest.Location = new Point(71, 65);
            cboIngest.Width = 260;
            lblIngest.Visible = cboIngest.Visible = true;
            cboIngest.DisplayMember = "Key";
            btnAuthorize = AddButton("btnAuthorize", 13, (s, e) =>
            {
                oauth.ToggleAuthorization(this);
                Channel.Username = oauth.Username;
                RefreshAuthorizedState();
            });
            btnDeleteVideos = AddButton("btnDeleteVideos", 38, (s, e) => ShowDeleteVideos());
            btnDeleteVideos.Text = "Delete videos...";
            btnBwTest = AddButton("btnBwTest", 63, _btnTestBwClickHandler);
            btnBwTest.Text = "Test bandwidth";
            pnlBwTest.Visible = false;
        }

        Button AddButton(string name, int top, EventHandler click)
        {
            var button = new Button { Name = name, Location = new Point(340, top), Size = new Size(170, 23) };
            button.Click += click;
            grpChannel.Controls.Add(button);
            return button;
        }

        internal bool DevDebug
        {
            get { return devDebug; }
        }

        /// <summary>The ingest entry that asks for the choice by ping test.</summary>
        internal string AutoIngestLabel
        {
            get { return GetLocalizedText("lblAutoIngest"); }
        }

        /// <summary>The ingest entry of the chosen video's own publish address (renamed to an ingest's name when it is one).</summary>
        internal string DefaultIngestLabel
        {
            get { return defaultIngestLabel ?? (defaultIngestLabel = GetLocalizedText("DefaultRTMPServer")); }
            set { defaultIngestLabel = value; }
        }

        /// <summary>The video entry offered when the account has no live video.</summary>
        internal string CreateNewVideoLabel
        {
            get { return GetLocalizedText("lblCreateNewVideo"); }
        }

        /// <summary>The live video chosen in the list.</summary>
        internal Video ActiveVideo
        {
            get
            {
                var url = cboStreamChannel.SelectedValue as string;
                return string.IsNullOrEmpty(url) ? null : oauth.Videos.Values.FirstOrDefault(v => v.url == url);
            }
        }

        /// <summary>The video's title, with its id when another video has the same title.</summary>
        internal string GetUniqueTitle(Video video)
        {
            return oauth.Videos.Values.Count(v => v.title == video.title) > 1 ? string.Format("{0} ({1})", video.title, video.id) : video.title ?? video.id;
        }

        internal void ShowError(string message)
        {
            ShowError(this, message, Text);
        }

        internal void ShowError(string message, string caption)
        {
            ShowError(this, message, caption);
        }

        internal void ShowError(IWin32Window owner, string message, string caption)
        {
            this.InvokeIfRequired(() => frmMessageBox.Show(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error));
        }

        protected override void SetChannelToUi()
        {
            base.SetChannelToUi();
            RefreshAuthorizedState();
        }

        /// <summary>Shows the account, and its live videos and the ingest servers when signed in.</summary>
        void RefreshAuthorizedState()
        {
            var signedIn = oauth.HasSavedAuthorization && !string.IsNullOrEmpty(oauth.Username);
            txtUsername.Text = signedIn ? oauth.Username : "Sign in to choose a live video";
            btnAuthorize.Text = signedIn ? "Sign out" : "Sign in";
            btnDeleteVideos.Enabled = btnBwTest.Enabled = signedIn;
            cboStreamChannel.DataSource = null;
            cboIngest.DataSource = null;
            if (!signedIn)
                return;
            try
            {
                FetchChannels2();
                var ingests = oauth.GetRtmpTargets().ToList();
                var preferred = Channel.PreferredRtmpUrl;
                cboIngest.DataSource = ingests;
                cboIngest.SelectedIndex = string.IsNullOrEmpty(preferred) ? 0 : Math.Max(0, ingests.FindIndex(kv => kv.Value == preferred));
            }
            catch (Exception ex) when (ex is ApiException || ex is ShowMessageException)
            {
                ShowError(GetLocalizedText("msgAPIError"));
            }
        }

        /// <summary>A signed-in account is needed.</summary>
        protected override bool ChannelIsValid2(bool isBwTesting)
        {
            return oauth.CheckAuthorizationState();
        }

        /// <summary>The chosen video is the one the channel streams into; the chosen ingest, or none for the choice by ping.</summary>
        protected override void SetChannelFromUi()
        {
            base.SetChannelFromUi();
            var video = ActiveVideo;
            oauth.VideoId = video == null ? null : video.id;
            if (cboIngest.SelectedItem is KeyValuePair<string, string> ingest)
                Channel.PreferredRtmpUrl = Channel.RtmpUrl = ingest.Key == AutoIngestLabel ? "" : ingest.Value;
        }

        void ShowDeleteVideos()
        {
            var videos = (oauth.GetChannels() ?? new Dictionary<string, string>()).Where(kv => kv.Value != "").ToList();
            using (var form = new DeleteVideos(videos, oauth) { Text = MenuName })
            {
                form.ShowDialog(this);
                if (form.DeletedCount > 0)
                    RefreshAuthorizedState();
            }
        }

        /// <summary>The bandwidth test streams into a live video made for it, which is deleted afterwards.</summary>
        protected override bool OnBeforeTestBandwidth2()
        {
            try
            {
                oauth.BandwidthTestVideoId = oauth.CallAuthorizedMethodWithRefresh<Video>("me/videos", new { title = "Bandwidth test", mode = "live", fields = "id" }, "POST").id;
                return true;
            }
            catch (ApiException ex)
            {
                ShowError(ex.Message);
                return false;
            }
        }

        protected override bool OnAfterTestBandwidth2()
        {
            oauth.OnAfterTestBandwidth();
            return base.OnAfterTestBandwidth2();
        }

        /// <summary>The monitor the host reads the stream's ad state from.</summary>
        public override IStreamStat CreateStreamMonitor(string channelName)
        {
            return new StreamMonitor();
        }
    }
}
