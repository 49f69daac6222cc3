/*
 * Builds the YouTube Live channel-properties dialog on top of the framework's social channel form,
 * and keeps its encoding settings within limits the code derives for YouTube. It offers two
 * credential modes: web sign-in, where the system browser returns an authorization code through a
 * local port listener, or a manually entered RTMP URL and stream key. The shared oAuthYouTubeLive
 * helper (oauth) carries tokens, the API client and the channel between the sign-in callbacks,
 * token storage, validation and the bandwidth test. Audio bitrate and mixer resolution feed
 * SetVideoBitrateLimits and SetBalloonTip, which set the bitrate bounds and the recommendation
 * balloon. A few static switches are read lazily from configuration, and reading
 * Allow60FpsForYouTubeLive can trim the shared resolution tables.
 */
using BriviRa.Quamelix.AddinFramework;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Windows.Forms;
using QuameLix.ControlLibrary;
using QuameLix.ControlLibrary.Classes;
using QuameLix.ControlLibrary.Extensions;
using QuameLix.CommonUtils;
using YouTubeLive.ApiBase;
using BriviRa.StreamingSdk;

namespace YouTubeLive
{
    public class frmYouTubeLive : SocialChannelProps1
    {
        #region constants
        /// <summary>
        /// Used as _serviceName and as the first part of ChannelNameOverride, so changing it
        /// changes saved channel names.
        /// </summary>
        public static string ServiceName = "YouTubeLive";
        /// <summary>
        /// Applied to the stream key boxes on Leave so the key is hidden again once focus moves
        /// away.
        /// </summary>
        const char maskChar = '*';
        /// <summary>
        /// A PasswordChar of '\0' makes a WinForms text box show plain text, so this unmasks a
        /// stream key while its box has focus.
        /// </summary>
        const char unmaskChar = '\0';
        const string authHelpUrl = "https://help.example/stream-auth";
        public const string AacKey = "AAC";
        /// <summary>
        /// Created in the constructor and also assigned to the base StreamAuth. It holds the access
        /// and refresh tokens, the YouTube client, the username and the video id that the sign-in,
        /// storage, validation and bandwidth-test code all read and write.
        /// </summary>
        internal oAuthYouTubeLive oauth;
        /// <summary>
        /// Display text used in the channel display name, the authorize link and the balloon tip
        /// title.
        /// </summary>
        public static string MenuName = "YouTube Live";
        public static Bitmap ServiceIcon = Properties.Resources.youtube_icon3;

        // Settings for multi-resolution broadcasting.
        // Get settings from https://support.google.com/youtube/answer/3373676?hl=en
        internal static List<List<int>> ResList = new List<List<int>>()
        {
            new List<int>() { 240, 426, 240, 400, 700, 300 }, // FPS: 30
            new List<int>() { 360, 640, 360, 750, 1000, 400 }, // FPS: 30
            new List<int>() { 480, 854, 480, 1000, 2000, 500 }, // FPS: 30
            new List<int>() { 720, 1280, 720, 2500, 4000, 1500 }, // FPS: 30
            new List<int>() { 721, 1280, 720, 2500, 4000, 1500 }, // HDR FPS: 60
            new List<int>() { 1080, 1920, 1080, 4500, 6000, 3000 }, // FPS: 30
            new List<int>() { 1081, 1920, 1080, 4500, 6000, 3000 }, // HDR FPS: 60
            new List<int>() { 1440, 2560, 1440, 8000, 10650, 5300 }, // FPS: 30
            new List<int>() { 1441, 2560, 1440, 8000, 10650, 5300 }, // HDR FPS: 60
            new List<int>() { 2160, 3840, 2160, 18000, 24000, 12000 }, // FPS: 30
            new List<int>() { 2161, 3840, 2160, 18000, 24000, 12000 }  // HDR FPS: 60          
        };

        //Frame rate of each ResList item
        internal static Dictionary<int, decimal> ResListByFps = new Dictionary<int, decimal>()
        {
            { 240, 30 },
            { 360, 30 },
            { 480, 30 },
            { 720, 30 },
            { 721, 60 },
            { 1080, 30 },
            { 1081, 60 },
            { 1440, 30 },
            { 1441, 60 },
            { 2160, 30 },
            { 2161, 60 }
        };

        //ResList item ids that support 60 FPS
        internal static List<int> ResHfrIds = new List<int>() { 721, 1081, 1441, 2161 };
        #endregion

        #region YouTubeLive
        /// <summary>
        /// Id of the temporary live stream made by OnBeforeTestBandwidth2; it is reset to null
        /// before each test, and OnAfterTestBandwidth2 deletes the stream only when it is set.
        /// </summary>
        private string bwTestId = null;
        /// <summary>
        /// Returns the same fixed GUID on every call, as a new Guid instance each time.
        /// </summary>
        public override Guid _serviceId
        {
            get
            {
                return new Guid("6CAFFE7A-3C74-4eab-960E-48E944BF5CA8");
            }
        }
        /// <summary>
        /// Parameterless constructor used by the designer and chained from the ChannelPropsArgs
        /// constructor; it builds the controls, creates the oauth helper and wires handlers that
        /// the designer code does not wire.
        /// </summary>
        public frmYouTubeLive()
        {
            // An empty flag makes the first SetBalloonTip call take the IsNullOrEmpty branch and
            // construct the balloon tip instead of updating one that does not exist yet.
            CurResJsonFlag = string.Empty;

            this.InitializeComponent();

            _serviceName = ServiceName;

            // Set the settings object in the base to this class' settings object
            // so that changes made to the settings here will be reflected in the base
            if (!this.DesignMode) StreamAuth = oauth = new oAuthYouTubeLive(this);
            // Copies the form's multiplier and audio-unit setting into the helper so bitrate and
            // buffer values computed there agree with the ones this form shows.
            oauth.MaxBitrateToBufferSizeMultiplier = MaxBitrateToBufferSizeMultiplier;
            oauth.UseKbitAudioRate = UseKbitAudioRate;

            // Every anchor in the username link label goes to one handler, which tells
            // "deauthorize" apart from the other anchor names.
            lnkUsername.LinkClicked += new LinkLabelLinkClickedEventHandler(btnGetAuth2_Click);
            btnBwTest.Click += this._btnTestBwClickHandler;
            // The base handler is detached before the override is attached; the override calls
            // base.cboCodec_SelectedIndexChanged itself, so the base logic runs once per change,
            // not twice.
            cboCodec.SelectedIndexChanged -= new EventHandler(base.cboCodec_SelectedIndexChanged);
            cboCodec.SelectedIndexChanged += new EventHandler(cboCodec_SelectedIndexChanged);
        }

        /// <summary>
        /// Used when the host opens the dialog; it runs the parameterless constructor first, so
        /// oauth already exists when Channel is handed to it here.
        /// </summary>
        public frmYouTubeLive(ChannelPropsArgs args)
            : this()
        {
            // With null args the form keeps its defaults, and Channel stays null until
            // OnBeforeFixChannelSettings clones the defaults.
            if (args != null)
            {
                isAdding = args.ShowWizardOnLoad;
                Host = args.AddinHost;
                // The same Channel object is shared with the helper, so changes made through oauth
                // appear on this form's Channel.
                oauth.Channel = Channel = args.Channel;
                // Each debug switch is on only when its integer property equals 1; any other
                // value, including a missing one, leaves it off.
                devDebug = (1 == args.GetIntegerProperty("devDebug"));
                pvDebug = (1 == args.GetIntegerProperty("pvDebug"));
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // The overlay bitrate box must sit above numMaxBitrate2, which it covers; this is
            // repeated after base.OnLoad in case base layout changed the z-order.
            this.numMaxBitrate3.BringToFront();

            this.TooltipControl = this.toolTip1;

            // Stays true for the whole load sequence, including base.OnLoad, and is cleared only
            // as the last step of this method.
            programmaticChange = true;

            base.OnLoad(e);

            // The stream-key panel has its own copies of the RTMP URL, bandwidth-test and link
            // captions; copying the base texts after base.OnLoad keeps both sets identical.
            lblRtmpUrl1.Text = lblRtmpUrl.Text;
            btnBwTest.Text = lblTestBW.Text;
            lblLink1.Text = lblLink.Text;

            numMaxBitrate3.BringToFront();
            // Matches the step of the visible box to the base box it covers, so arrow keys change
            // the bitrate by the same amount.
            numMaxBitrate3.Increment = numMaxBitrate2.Increment;

            // With no saved stream-key credentials the dialog starts in web-sign-in mode and loads
            // any stored token for the channel's account.
            if (!oauth.HasSavedStreamKeyAuth(Channel))
            {
                rbAuthToken.Checked = true;
                LoadTokenCredentials();                
            }

            // LoadParam runs before SetBalloonTip, and SetBalloonTip fills mixerWidth, mixerHeight
            // and closestFps, which the bitrate recommendation below needs.
            LoadParam();
            SetBalloonTip();
            // Only new or pre-installed channels get the recommended bitrate; an edited user
            // channel keeps its saved value.
            if (isAdding || (Channel != null && Channel.IsPreInstalled))
            {
                // kbitAudioRateRounded comes from the last SetVideoBitrateLimits call and
                // closestFps from SetBalloonTip above; the returned value replaces the current one
                // only when it differs.
                decimal newBitrate = oAuthYouTubeLive.GetNewMaxBitrate(mixerWidth, mixerHeight, numMaxBitrate3.Value, (decimal)kbitAudioRateRounded, true, closestFps);
                if (newBitrate != numMaxBitrate3.Value)
                {
                    // Raises the maximum of both bitrate boxes before Value is assigned, so the
                    // new value does not exceed the control's range.
                    if (newBitrate > numMaxBitrate3.Maximum)
                    {
                        numMaxBitrate2.Maximum = numMaxBitrate3.Maximum = newBitrate;
                    }
                    numMaxBitrate3.Value = newBitrate;
                }
            }

            // Runs after LoadParam and the bitrate step so the per-codec custom presets are set
            // from the loaded Channel.
            SetExtraProfileDefaults();
            // Cleared last so changes made from now on are no longer treated as part of loading.
            this.programmaticChange = false;
        }

        /// <summary>
        /// Repaints the main border panel after every resize outside the designer, so its border
        /// follows the new size.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            
            if (DesignMode)
                return;

            if (this.pnlMainBorder != null)
                this.pnlMainBorder.Refresh();
        }

        /// <summary>
        /// _customPreset is indexed in parallel with cboCodec.Items. The extended x264 entry gets
        /// the channel's codec commands; the extended QuickSync, VCE and NVENC entries get
        /// "ex:profile:77". With items [libx264ext, libh264nvext], index 0 receives
        /// Channel.CodecCommands and index 1 receives "ex:profile:77". Other entries keep their
        /// presets.
        /// </summary>
        void SetExtraProfileDefaults()
        {
            for (int i = 0; i < cboCodec.Items.Count; i++)
            {
                KeyValuePair<string, string> pair = (KeyValuePair<string, string>)cboCodec.Items[i];
                if (pair.Key.Equals("libx264ext", StringComparison.InvariantCultureIgnoreCase))
                    _customPreset[i] = Channel.CodecCommands;
                else if (pair.Key.Equals("libh264qsext", StringComparison.InvariantCultureIgnoreCase) ||
                    pair.Key.Equals("libh264vceext", StringComparison.InvariantCultureIgnoreCase) ||
                    pair.Key.Equals("libh264nvext", StringComparison.InvariantCultureIgnoreCase))
                    _customPreset[i] = "ex:profile:77";
            }
        }
        #endregion

        #region balloontip
        /// <summary>
        /// Last resolution JSON sent to the balloon tip. Null or empty means the balloon must be
        /// rebuilt with the constructor; any other value means it exists and only needs a new
        /// selection.
        /// </summary>
        string CurResJsonFlag;
        private fBalloontip balloonTip;
        /// <summary>
        /// Audio bitrate in kbit/s as parsed by SetVideoBitrateLimits, after dividing values above
        /// 1000 by 1000.
        /// </summary>
        private float kbitAudioRate;
        /// <summary>
        /// Audio bitrate rounded up to the next multiple of 10; it is subtracted from the video
        /// bitrate bounds and passed to the bitrate calculations.
        /// </summary>
        private float kbitAudioRateRounded;
        /// <summary>
        /// Resolution last worked out by SetBalloonTip; ChannelIsValid2 uses it when no explicit
        /// output size is set.
        /// </summary>
        private int mixerWidth, mixerHeight;
        private decimal mixerFps;
        /// <summary>
        /// Entry of SupportedFps nearest to the mixer frame rate; used for the capability check and
        /// the bitrate calculations.
        /// </summary>
        private decimal closestFps;
        /// <summary>
        /// Works out the current output resolution, builds a small JSON key for it and pushes it to
        /// the balloon tip only when it changed. When audioBitrateChanged is true the cached key is
        /// cleared, so the balloon is rebuilt with the new rounded audio rate, which it receives
        /// only through its constructor.
        /// </summary>
        void SetBalloonTip(bool audioBitrateChanged = false)
        {
            if (audioBitrateChanged)
                CurResJsonFlag = null;

            // Zero width and height mean no explicit output size, so the mixer resolution from the
            // host is used; a host value of "1280,720" becomes "1280 x 720", the same form an
            // explicit size produces.
            string sResolution = _videoWidth == 0 && _videoHeight == 0 ? Host.GetProperty("resolution").Replace(",", " x ") : string.Format("{0} x {1}", _videoWidth, _videoHeight);
            // Splitting on " x " with a limit of 2 gives the width and height strings, for example
            // ["1280", "720"].
            string[] asResolutionArr = sResolution.Split(new string[] { " x " }, 2, StringSplitOptions.None);
            mixerWidth = Convert.ToInt32(asResolutionArr[0]);
            mixerHeight = Convert.ToInt32(asResolutionArr[1]);

            string sSelResName = null;

            // Items 1 and 2 of each ResList row are compared as width and height. 1280 x 720
            // matches the 720 row and gets the label "720p"; the 60 fps row of the same size would
            // give the same label, so stopping at the first match changes nothing.
            foreach (List<int> arResLine in ResList)
            {
                if (mixerWidth == arResLine[1] && mixerHeight == arResLine[2])
                {
                    sSelResName = string.Format("{0}p", mixerHeight);
                    break;
                }
            }

            // Sizes not in the table get a plain label, for example 1366 x 768 becomes "1366x768".
            if (string.IsNullOrEmpty(sSelResName))
            {
                sSelResName = string.Format("{0}x{1}", mixerWidth, mixerHeight);
            }

            // For 1280 x 720 the key is {"key":"720p", "size":"1280 x 720"}; it identifies the
            // selection and is also what the balloon tip receives.
            string json = $"{{\"key\":\"{sSelResName}\", \"size\":\"{sResolution}\"}}";

            // Unchanged JSON skips the host queries and the balloon update, so repeated calls with
            // the same resolution cost little.
            if (CurResJsonFlag != json)
            {
                WinSPR weiScore = Host.GetWeiScore();
                mixerFps = Convert.ToDecimal(Host.GetProperty("framerate"));
                // Picks the entry of SupportedFps closest to the mixer rate. With {30, 60} and a
                // mixer rate of 50, 60 wins (10 against 20); on a tie such as 45 the strict <
                // keeps the later entry, 60.
                closestFps = SupportedFps.Aggregate((n1, n2) => Math.Abs(n1 - mixerFps) < Math.Abs(n2 - mixerFps) ? n1 : n2);
                bool isFpsCapable = weiScore.IsFpsCapable(closestFps, mixerWidth, mixerHeight);

                // Call constructor or call method from fBalloontip to trigger datareceived                
                if (string.IsNullOrEmpty(CurResJsonFlag))
                    balloonTip = new fBalloontip(MenuName, json, (int)kbitAudioRateRounded, isFpsCapable, mixerFps, closestFps, this);
                else
                    balloonTip.cBalloonTip.SetSelectedResolution(json);
                
                // Storing the key last means a failure above leaves the old key, and the next call
                // tries again.
                CurResJsonFlag = json;
            }
        }
        #endregion
        /// <summary>
        /// After the encoding dialog closes, the chosen resolution index is turned into _videoWidth
        /// and _videoHeight, and the balloon tip is refreshed to match.
        /// </summary>
        protected override void OnVideoEncodingConfigAfterShowDialog(VideoEncodingConfig vec)
        {
            base.OnVideoEncodingConfigAfterShowDialog(vec);

            GetResolutionValues(vec.cboResolution.SelectedIndex, ref _videoWidth, ref _videoHeight);

            SetBalloonTip();
        }

        /// <summary>
        /// When the host shows this form top-most, the balloon tip is made top-most as well so it
        /// is not hidden behind the form.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            if (QuameLix.ControlLibrary.Win32.IsWindowTopMost(this.Handle))
                balloonTip.TopMost = true;
        }

        /// <summary>
        /// Stops the authorization port listener and closes its handler whenever one was created,
        /// even if closing is then cancelled.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (externalAuthHandler != null)
            {
                externalAuthHandler.StopPortListener();
                externalAuthHandler.Close();
            }

            // The balloon tip is closed and disposed only when closing goes ahead, so a cancelled
            // close keeps it usable.
            if (!e.Cancel && balloonTip != null && !balloonTip.IsDisposed)
            {
                balloonTip.Close();
                balloonTip.Dispose();
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Builds "service - username", adding " - streamChannel" only in web-sign-in mode when the
        /// stream channel is set and differs from the username. Username "chanA" with StreamChannel
        /// "chanB" gives "YouTubeLive - chanA - chanB"; with both "chanA" it gives "YouTubeLive -
        /// chanA".
        /// </summary>
        protected override string ChannelNameOverride
        {
            get
            {
                return _serviceName + " - " + Channel.Username + (rbAuthToken.Checked && !string.IsNullOrEmpty(Channel.StreamChannel) && Channel.Username != Channel.StreamChannel ? " - " + Channel.StreamChannel : "");
            }
        }

        /// <summary>
        /// Runs after the base save and writes the values that this dialog owns to the channel.
        /// </summary>
        protected override void OnAfterSave()
        {
            base.OnAfterSave();

            // LoadParam reads this back into oauth.VideoId when the dialog opens again.
            Channel.SetRtmpConfig("videoId", oauth.VideoId);
            // The name is built before StreamChannel is overwritten on the next line, so it still
            // uses the stream channel that was shown.
            Channel.Name = ChannelNameOverride;
            Channel.StreamChannel = Channel.Username;

            if (rbAuthToken.Checked)
            {
                // In web-sign-in mode the RTMP fields hold the placeholder "0"; this mode uses the
                // channel_id, token and videoId settings instead.
                Channel.RtmpUrl = "0";
                Channel.PreferredRtmpUrl = "0";
                Channel.StreamName = "0";
            }

            // The display name is recalculated last, from the StreamChannel just set.
            SetChannelDisplayName(MenuName, Channel, false);
        }

        /// <summary>
        /// Runs the base checks first, then the checks of the selected credential mode; a base
        /// failure stops validation before either mode is tried.
        /// </summary>
        protected override bool OnBeforeValidate(bool isBwTesting)
        {
            if (!base.OnBeforeValidate(isBwTesting))
                return false;

            // Both modes use a hidden password box, so it always gets a non-empty value before
            // validation.
            txtPassword.Text = "password";

            if (!rbAuthToken.Checked)
                return OnBeforeValidateStreamKeyAuth(isBwTesting);

            return OnBeforeValidateWebAuth(isBwTesting);
        }

        /// <summary>
        /// Requires an authorized client and an access token, then asks the helper for RTMP
        /// settings; each failure shows a message and returns false.
        /// </summary>
        private bool OnBeforeValidateWebAuth(bool isBwTesting)
        {
            if (!oauth.YTClientAuthorized)
            {
                frmMessageBox.Show(this, GetLocalizedText("msgNotAuthenticated", Properties.Resources.msgNotAuthenticated), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            // Selects the first stream channel so a selection exists whenever the list has
            // entries.
            if (cboStreamChannel.Items.Count > 0)
                cboStreamChannel.SelectedIndex = 0;

            this.Channel.Password = oauth.Password = txtPassword.Text;
            // Calls the base version directly rather than the override on this form, so validation
            // does not loop back here.
            bool valid = base.OnBeforeValidate();

            // An authorized client can still have no access token in the helper; this is reported
            // separately and focus goes to the sign-in link.
            if (string.IsNullOrEmpty(oauth.AccessToken))
            {
                frmMessageBox.Show(this, GetLocalizedText("NoAuthenticationExists", Properties.Resources.NoAuthenticationExists), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                lnkUsername.Focus();
                valid = false;
            }

            if (valid)
            {
                BriviRa.Quamelix.AddinFramework.StartStreamArgs args = new BriviRa.Quamelix.AddinFramework.StartStreamArgs
                {
                    Channel = Channel
                };
                // oauth.GetRtmp runs only when every earlier check passed, and its result becomes
                // the validation result.
                valid = oauth.GetRtmp(args);
            }

            return valid;
        }

        /// <summary>
        /// Checks the manual credentials in a fixed order and stops at the first problem, focusing
        /// the field at fault.
        /// </summary>
        private bool OnBeforeValidateStreamKeyAuth(bool isBwTesting)
        {
            // Fields are visited in this order, so with both name and URL empty only the name is
            // reported.
            foreach (BorderlessTextField field in new BorderlessTextField[] { txtName1, txtRtmpUrl1, txtStreamKey1, txtStreamKey2, txtLink1 })
            {
                // Each field is trimmed before it is checked, so a value made only of spaces
                // counts as empty.
                if (field.Text.Length > 0)
                    field.Text = field.Text.Trim();

                // The vertical stream key and the share link are optional; name, RTMP URL and the
                // main key are required.
                if (field != txtStreamKey2 && field != txtLink1 && string.IsNullOrEmpty(field.Text))
                {
                    string message = null;
                    if (field == txtName1)
                        message = "ChannelNameIsEmpty";
                    else if (field == txtRtmpUrl1)
                        message = "RtmpUrlIsEmpty";
                    else
                        message = GetLocalizedText("StreamNameIsEmpty");

                    frmMessageBox.Show(this, message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    field.Focus();
                    return false;
                }
            }

            // The framework's invalid path characters are used as a regex character class; any one
            // of them in the name fails validation.
            if (Regex.IsMatch(txtName1.Text, string.Format("[{0}]", BriviRa.Quamelix.AddinFramework.Utils.InvalidPathChars)))
            {
                frmMessageBox.Show(this, "InvalidCharactersInChannelName", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtName1.Focus();
                return false;
            }

            if (!BriviRa.Quamelix.AddinFramework.Utils.IsValidRtmpUrl(txtRtmpUrl1.Text, true))
            {
                frmMessageBox.Show(this, "RtmpUrlIsInvalid", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtRtmpUrl1.Focus();
                return false;
            }

            string verticalStreamKey = txtStreamKey2.Text;
            // A vertical key is optional, but when given it must differ from the main key.
            if (!string.IsNullOrEmpty(verticalStreamKey) && txtStreamKey1.Text == verticalStreamKey)
            {
                frmMessageBox.Show(this, GetLocalizedText("StreamKeysAreSame"), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtStreamKey2.Focus();
                return false;
            }

            // An empty share link is allowed; a non-empty one must be a valid HTTP URL.
            if (!string.IsNullOrEmpty(txtLink1.Text) && !BriviRa.Quamelix.AddinFramework.Utils.IsValidHttpUrl(txtLink1.Text, true))
            {
                frmMessageBox.Show(this, "ShareLinkIsInvalid", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtLink1.Focus();
                return false;
            }

            // The manual name is copied into the hidden username and made the single
            // stream-channel entry, so code that reads those controls sees this channel name.
            txtUsername.Text = txtName1.Text;
            ComboBoxExtensions.BindDictionaryToDataSource(cboStreamChannel, new Dictionary<string, string>() { { txtName1.Text, txtName1.Text } });
            return true;
        }

        /// <summary>
        /// Backing field for the lazily created handler; it stays null until the first sign-in
        /// attempt, which OnFormClosing relies on.
        /// </summary>
        private QuameLix.ControlLibrary.Classes.ExternalAuthHandler externalAuthHandler;
        /// <summary>
        /// Creates the handler on first use and attaches preExternalAuthHandler as its post
        /// callback, so all later uses share one listener and one callback.
        /// </summary>
        private QuameLix.ControlLibrary.Classes.ExternalAuthHandler ExternalAuthHandler
        {
            get
            {
                if (externalAuthHandler == null)
                {
                    externalAuthHandler = new QuameLix.ControlLibrary.Classes.ExternalAuthHandler();
                    externalAuthHandler.OnAuthPostHandler = new QuameLix.ControlLibrary.Classes.ExternalAuthHandler.OnAuthPost(preExternalAuthHandler);
                }

                return externalAuthHandler;
            }
        }

        /// <summary>
        /// Handle of this form, recorded on the first sign-in click and used to bring the window
        /// back to the front when the browser calls back.
        /// </summary>
        IntPtr mainHandle;
        /// <summary>
        /// Called when the browser posts to the local listener. It stops the listener, brings the
        /// window forward, trades any authorization code for tokens, closes the waiting dialog and
        /// then hands the outcome to postAuthProc2 and postAuthProc.
        /// </summary>
        void preExternalAuthHandler(string param, string content)
        {
            // The listener is stopped first so no second callback can arrive while this one is
            // handled.
            ExternalAuthHandler.StopPortListener();
            // A zero handle means no sign-in click recorded one; the window is then left as it is.
            if (mainHandle.ToInt64() != IntPtr.Zero.ToInt64())
            {
                // The handle is passed as an invariant-culture decimal string, the argument form
                // the script DLL methods receive here.
                string mainHandleString = mainHandle.ToInt64().ToString(NumberFormatInfo.InvariantInfo);
                ScriptPluginDllHelper.Instance.CallXjsDllMethod("XSplit.Window.SetState", new List<string> { mainHandleString });
                ScriptPluginDllHelper.Instance.CallXjsDllMethod("XSplit.Window.SetForegroundWindow", new List<string> { mainHandleString });
            }

            string authError = null;

            // Only JSON content is parsed. Any other content leaves authError null, so
            // postAuthProc2 shows the default expired-or-invalid message if the client is not
            // authorized.
            if (content.StartsWith("{"))
            {
                var authResult = BriviRa.Quamelix.AddinFramework.Utils.FromJson<OAuthResultXbcBeta>(content);
                var code = authResult.code;
                var error = authResult.error;

                // The authorization code is exchanged by the client, and the tokens are copied to
                // the helper only if the exchange succeeds.
                if (!string.IsNullOrEmpty(code))
                {
                    bool isValid = oauth.YTClient.Authorize(code);
                    if (isValid)
                    {
                        oauth.AccessToken = oauth.YTClient.AccessToken;
                        oauth.RefreshToken = oauth.YTClient.RefreshToken;
                    }
                }
                else if (!string.IsNullOrEmpty(error))
                {
                    // An error field from the provider is shown to the user as it was received.
                    authError = error;
                }
                else
                {
                    // JSON with neither code nor error gets this fixed message.
                    authError = "Unexpected response encountered. Please try again or upload logs and notify XSplit Support.";
                }
            }

            // Setting DialogResult closes the modal waiting dialog, which lets ShowDialog in
            // btnGetAuth2_Click return.
            if (cefExternalAuth != null)
                cefExternalAuth.DialogResult = DialogResult.Cancel;
            // postAuthProc2 turns the client's authorization state into a bool, showing an error
            // if needed; postAuthProc then finishes or abandons the sign-in.
            postAuthProc(postAuthProc2(authError));
        }

        #region link authorization
        /// <summary>
        /// Handles every anchor of the username link. "deauthorize" revokes and clears the account;
        /// any other anchor, such as "authorize" or "switchAccount", starts a browser sign-in when
        /// the port check passes.
        /// </summary>
        private void btnGetAuth2_Click(object sender, LinkLabelLinkClickedEventArgs e)
        {
            bool isValid = false;

            if (e.Link.Name == "deauthorize")
            {
                Deauthorize();
            }
            else if (CheckPort443(true))
            {
                // Takes the authorization URL from the helper; the callback port and the consent
                // prompt are added to it below.
                string url = this.oauth.GetAuthorizationUri();
                // Only the first click records the handle, so the value stays the same across
                // later sign-in attempts.
                if (mainHandle.ToInt64() == IntPtr.Zero.ToInt64())
                    mainHandle = this.Handle;

                // Stops any listener left from an earlier attempt before a new one starts.
                ExternalAuthHandler.StopPortListener(false);
                // An empty port means no listener was started; control then falls through to
                // postAuthProc(false), which only refreshes the link label.
                string callbackPort = ExternalAuthHandler.StartPortListener("youtube", null, StaticClass.UseExternalBrowserForAuth2);
                if (!string.IsNullOrEmpty(callbackPort))
                {
                    // The port travels in the state parameter as Base64 of a small JSON object:
                    // port 51234 gives {"cbport":51234} before encoding, and "prompt=consent" is
                    // added as a second query parameter.
                    url = QuameLix.CommonUtils.Utils.AddQueryStrings(url, true, true, string.Format("state={0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format(@"{{""cbport"":{0}}}", callbackPort)))), "prompt=consent");
                    QuameLix.ControlLibrary.Utils.OpenLinkInBrowser(url);
                    // A fixed-size modal window is shown while the external browser is used;
                    // preExternalAuthHandler closes it when the callback arrives.
                    cefExternalAuth = new QuameLix.ControlLibrary.CefForm();
                    this.cefExternalAuth.FormBorderStyle = FormBorderStyle.FixedDialog;
                    this.cefExternalAuth.Text = this.Text;
                    this.cefExternalAuth.SetInitSize(null, null, 694, 464, null, null);
                    this.cefExternalAuth.StartPosition = FormStartPosition.CenterParent;

                    this.cefExternalAuth.MakeSimpleInstance("externalBrowserLoginLoader.html", "YouTube");

                    // Blocks until the callback closes the dialog or the user cancels it.
                    this.cefExternalAuth.ShowDialog(this);
                    ExternalAuthHandler.StopPortListener();
                    // Returns without calling postAuthProc, because preExternalAuthHandler already
                    // did so when a callback arrived; a cancelled dialog just stops the listener.
                    return;
                }                
            }

            // Reached after deauthorizing or when no sign-in could start; with false, postAuthProc
            // only refreshes the link label.
            postAuthProc(isValid);
        }

        /// <summary>
        /// Returns whether the client is authorized. If it is not, the client is reset and a
        /// message is shown, the given error if there is one or else the localized
        /// expired-or-invalid text, but only while the port check passes.
        /// </summary>
        bool postAuthProc2(string error)
        {
            bool isValid = oauth.YTClientAuthorized;
            if (!isValid)
            {
                oauth.ResetYouTubeClient();
                if (CheckPort443(true))
                    frmMessageBox.Show(this,
                        string.IsNullOrEmpty(error) ? GetLocalizedText("msgAuthExpiredOrInvalid", Properties.Resources.msgAuthExpiredOrInvalid) : error,
                        this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            return isValid;
        }

        /// <summary>
        /// Finishes a sign-in in stages, each of which can turn isValid false: token copy, username
        /// lookup, optional default-broadcast check, channel details. Only a sign-in that passes
        /// all stages is saved, and the link label is refreshed in every case.
        /// </summary>
        internal void postAuthProc(bool isValid)
        {
            if (isValid)
            {
                // Passing in true is not enough; both an access token and an expiry must be
                // present after copying from the client.
                isValid = false;
                CopyTokenInfo();
                if (!string.IsNullOrEmpty(oauth.AccessToken) && !string.IsNullOrEmpty(oauth.TokenExpiry))
                {
                    isValid = true;
                }
            }

            string generated_name = null;
            if (isValid)
            {
                isValid = false;
                // Disposed after the checks below, so the wait cursor stays up during all network
                // calls in this branch.
                WaitCursor waitCursor = new WaitCursor();
                // The username is fetched once and written to the text box, the helper and the
                // local variable in one assignment.
                this.txtUsername.Text = generated_name = oauth.Username = oauth.getUsername(true);
                
                if (!string.IsNullOrEmpty(generated_name))
                {
                    // With the configuration switch on, the account must also return a default
                    // live broadcast; an exception is logged and leaves the sign-in invalid.
                    if (YoutubeListDefaultStream)
                    {
                        try
                        {
                            isValid = oauth.YTClient.GetDefaultLiveBroadcast() != null;
                        }
                        catch (Exception ex)
                        {
                            QuameLix.ControlLibrary.Utils.WriteToDebugView(string.Format("GetDefaultLiveBroadcast exception: {0}", ex.ToString()));
                        }
                    }
                    else
                    {
                        isValid = true;
                    }
                }

                // A configuration switch can force this stage to fail; ShowApiError then shows the
                // daily-limit message.
                if (simulateLimitError)
                    isValid = false;

                bool isNonYoutubeAccount = false;
                if (isValid)
                {
                    // Loads the channel details and reports through the out flag an account
                    // without a YouTube channel, which gets its own prompt below.
                    isValid = oauth.YTClientLoadChannelDetails(out isNonYoutubeAccount);
                    if (isValid)
                    {
                        txtPassword.Text = "password";
                        this.lblLiveUsername.Text = GetLocalizedText("lblLiveUsername");                        
                        // As in OnAfterSave, web sign-in stores "0" placeholders for the RTMP
                        // fields and keeps the YouTube channel id in the RTMP config.
                        Channel.RtmpUrl = "0";
                        Channel.StreamName = "0";
                        Channel.Username = generated_name;
                        Channel.Password = "0";
                        Channel.StreamChannel = generated_name;
                        Channel.SetRtmpConfig("channel_id", oauth.YTClient.ChannelId);
                    }
                }

                // An account without a channel is asked whether to create one; the token is
                // revoked whether or not the link is opened.
                if (isNonYoutubeAccount)
                {
                    if (ShowApiError(this,
                        null,
                        GetLocalizedText("msgConfirmCreateYtChannel"),
                        GetLocalizedText("msgAPIError2", Properties.Resources.msgAPIError2) ?? Text,
                        MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Question) == DialogResult.OK)
                    {
                        QuameLix.ControlLibrary.Utils.OpenLinkInBrowser("https://help.example/create-channel");
                    }

                    oauth.RevokeToken();
                }
                else if (!isValid)
                {
                    // Any other failure shows the last API exception, or the generic API message,
                    // and revokes the token.
                    ShowApiError(this,
                        oauth.LastYtException,
                        GetLocalizedText("msgAPIError", Properties.Resources.msgAPIError),
                        GetLocalizedText("msgAPIError2", Properties.Resources.msgAPIError2) ?? Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);

                    oauth.RevokeToken();
                }
                waitCursor.Dispose();
            }

            // SaveAuthToken runs only for a complete sign-in; it adds a profile and stores it
            // under the channel id.
            if (isValid)
            {
                this.SaveAuthToken();
            }

            RefreshAuthUI();
        }

        /// <summary>
        /// Copies tokens and times from the client to the helper; missing times become null, and
        /// present times are written with the invariant culture so they read back the same under
        /// any locale.
        /// </summary>
        internal void CopyTokenInfo()
        {
            this.oauth.AccessToken = oauth.YTClient.AccessToken;
            this.oauth.RefreshToken = oauth.YTClient.RefreshToken;
            this.oauth.TokenExpiry = oauth.YTClient.AccessTokenExpiry == null ? null : oauth.YTClient.AccessTokenExpiry.Value.ToString(CultureInfo.InvariantCulture);
            this.oauth.TokenIssued = oauth.YTClient.AccessTokenIssued == null ? null : oauth.YTClient.AccessTokenIssued.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Revoke the tokens and remove from ServiceProfiles
        /// </summary>
        private void Deauthorize()
        {
            // Revokes first, then removes the first stored profile whose username matches the text
            // box and clears the channel's credentials.
            oauth.RevokeToken();

            foreach (ServiceProperties item in this.ServiceProfiles)
            {
                if (item.GetStringProperty("username") == txtUsername.Text)
                {
                    this.ServiceProfiles.Remove(item);
                    // Stopping right after Remove is needed, because a foreach cannot continue
                    // over a list that has just been changed.
                    break;
                }
            }

            // Clears both text boxes and every credential field of the channel, so a later save
            // keeps no trace of the old account.
            txtUsername.Text = "";
            txtPassword.Text = "";
            this.Channel.Username = "";
            this.Channel.Password = "";
            this.Channel.PreferredRtmpUrl = "";
            this.Channel.RtmpUrl = "";
            this.Channel.StreamName = "";
            this.Channel.StreamChannel = "";
        }

        /// <summary>
        /// Update the UI components based on the authorization status
        /// </summary>
        void RefreshAuthUI()
        {
            // An unauthorized client shows one "authorize" anchor; an authorized one shows the
            // username with "switchAccount" and "deauthorize" anchors, which btnGetAuth2_Click
            // tells apart by name.
            if (!oauth.YTClientAuthorized)
            {
                lnkUsername.RawText = string.Format("<a name='authorize'>{0}</a>", string.Format(GetLocalizedText("lblAuthorize", Properties.Resources.lblAuthorize), MenuName));
            }
            else
            {
                lnkUsername.RawText = string.Format("{0} - <a name='switchAccount'>{1}</a> | <a name='deauthorize'>{2}</a>",
                    oauth.Username,
                    GetLocalizedText("lblSwitchAccount", Properties.Resources.lblSwitchAccount),
                    GetLocalizedText("lblDeauthorize", Properties.Resources.lblDeauthorize));
            }
        }
        #endregion
        /// <summary>
        /// Locks settings YouTube Live does not let the user choose before the encoding dialog
        /// opens, and registers OnAfterInitFields_Vec to set the remaining values once the dialog
        /// has filled its fields.
        /// </summary>
        protected override void OnVideoEncodingConfigBeforeShowDialog(VideoEncodingConfig vec)
        {
            base.OnVideoEncodingConfigBeforeShowDialog(vec);

            vec.cboFPS.Enabled = false;
            // Key interval and buffer stay editable only for hardware encoders.
            if (!isHw)
            {
                vec.numKeyInt.Enabled = false;
                vec.numBuffer.Enabled = false;
                vec.numBuffer2.Enabled = false;
            }
            
            vec.chkCBR.Enabled       = false;
            // AV1 and QuickSync encoders default to a key interval of "4"; other codecs take the
            // interval from the default channel.
            vec.d_keyint             = (isAV1 || isQS || isQS2 || isQS2Hevc) ? "4" : ChannelDefaultsInt.KeyInt;
            vec.mode                 = cboMode.Text;
            vec.cbr                  = true;
            vec.AfterInitFields      = OnAfterInitFields_Vec;
            // Kept so OnAfterInitFields_Vec, which takes only a reset flag, can reach the dialog.
            custVec                  = vec;
        }
        VideoEncodingConfig custVec = null;
        /// <summary>
        /// Sets the dialog's values after it has filled its fields: a reset restores the key
        /// interval (4 for AV1 and QuickSync, otherwise 2), and on every call both buffer boxes get
        /// the bitrate times the multiplier and CBR is checked.
        /// </summary>
        void OnAfterInitFields_Vec(bool reset)
        {
            if(reset)
            {
                this.custVec.numKeyInt.Value = (isAV1 || isQS || isQS2 || isQS2Hevc) ? 4.0m : 2.0m;
            }
            // With a bitrate of 4500 and a multiplier of 2, both buffer boxes show 9000.
            this.custVec.numBuffer.Value = this.custVec.numBuffer2.Value = numMaxBitrate3.Value * MaxBitrateToBufferSizeMultiplier;

            this.custVec.chkCBR.Checked = true;
        }

        /// <summary>
        /// After the base lays out the encoding table, the value labels are recoloured to match
        /// their captions: software encoders use the base key-interval and buffer label colours,
        /// hardware encoders use the preset label colour.
        /// </summary>
        protected override void OnAfterPositionVesTable()
        {
            base.OnAfterPositionVesTable();

            lblNVFPS.ForeColor = lblNFPS.ForeColor;
            if (!isHw)
            {
                lblNVKeyint.ForeColor = lblNMaxKeyint2.ForeColor;
                lblNVBuffer.ForeColor = lblNBuffer2.ForeColor;
            }
            else
            {
                lblNVKeyint.ForeColor = lblNVPreset.ForeColor;
                lblNVBuffer.ForeColor = lblNVPreset.ForeColor;
            }

            // The rate-control mode is always fixed on this form.
            cboMode.Enabled = false;
        }

        /// <summary>
        /// Apply class-specific settings to the from loader
        /// </summary>
        private void LoadParam()
        {
            // Prepares labels and the audio codec box, refreshes the sign-in link, and for a
            // channel with a username also refreshes the username from the API and loads the saved
            // video id.
            lblLiveUsername.Text = GetLocalizedText("lblLiveUsername");
            lblVStrictCBR.ForeColor = lblStrictCBR.ForeColor;
            if (!isHw)
            {
                lblNVKeyint.ForeColor = lblNMaxKeyint2.ForeColor;
                lblNVBuffer.ForeColor = lblNBuffer2.ForeColor;
            }
            // The audio codec cannot be changed on this form.
            cboAudioCodec.Enabled = false;

            RefreshAuthUI();

            // A new channel or one without a username has nothing more to load; the link label
            // above is already set.
            if (this.Channel == null || string.IsNullOrEmpty(Channel.Username)) return;

            if (oauth.YTClientAuthorized)
            {
                this.lblLiveUsername.Text = GetLocalizedText("lblLiveUsername");
                // When authorized, the username comes from the API, not from the stored channel,
                // and is written to both.
                txtUsername.Text = this.Channel.Username = oauth.getUsername(true);
            }

            // A failure to read the video id is logged and does not stop the dialog from loading.
            try
            {
                oauth.VideoId = Channel.GetRtmpConfig("videoId");
                Channel.DontUseDefaultMixerResolution = false;
            }
            catch (Exception ex)
            {
                QuameLix.ControlLibrary.Utils.LogException(ex);
            }
        }

        /// <summary>
        /// Last token summary built by LoadTokenCredentials; it keeps its earlier value, possibly
        /// null, when a load finds no usable token.
        /// </summary>
        BriviRa.Quamelix.AddinFramework.Classes.SocialInfo siTokenDetails;
        /// <summary>
        /// Reloads the credentials on every call before returning the summary, so each call
        /// reflects the stored data at that moment.
        /// </summary>
        public BriviRa.Quamelix.AddinFramework.Classes.SocialInfo GetTokenDetails()
        {
            LoadTokenCredentials();
            return siTokenDetails;
        }

        /// <summary>
        /// Search for and load a tokenset for the selected account
        /// </summary>
        internal void LoadTokenCredentials()
        {
            // Finds the stored profile list for this channel, loads the first profile whose
            // username matches, fills the token summary from the client, and moves the storage key
            // to the channel id when none was recorded.
            if (this.Channel == null || string.IsNullOrEmpty(Channel.Username)) return;

            string channelId = Channel.GetRtmpConfig("channel_id");
            ServicePropertiesList profList;

            // Profiles are stored under ServiceId plus the channel id; before a channel id is
            // known the key is ServiceId plus the username.
            if (string.IsNullOrEmpty(channelId))
                profList = ServicePropertiesList.Deserialize(Host.LoadShareServiceData(this.ServiceId + Channel.Username));
            else
                profList = ServicePropertiesList.Deserialize(Host.LoadShareServiceData(this.ServiceId + channelId));

            bool tokenFailed = false;

            if (profList.Count > 0)
            {
                foreach (ServiceProperties prop in profList)
                {
                    if (string.Equals(prop.GetStringProperty("username"), Channel.Username))
                    {
                        // The flag takes LoadToken's result, and the loop stops at the first
                        // matching profile for which it is true.
                        if (tokenFailed = oauth.LoadToken(prop))
                        {
                            break;
                        }
                    }
                }
            }

            // The summary is built only when a token was loaded; the times become Unix timestamps
            // and are set only when present.
            if (tokenFailed)
            {
                txtUsername.Text = oauth.Username;
                siTokenDetails = new BriviRa.Quamelix.AddinFramework.Classes.SocialInfo();
                if (oauth.YTClient.AccessTokenExpiry.HasValue)
                {
                    siTokenDetails.expires_in = (long)YouTubeLive.ApiBase.Utility.DateTimeToUnixTimeStamp(oauth.YTClient.AccessTokenExpiry.Value);
                }
                if (oauth.YTClient.AccessTokenIssued.HasValue)
                {
                    siTokenDetails.token_issued = (long)YouTubeLive.ApiBase.Utility.DateTimeToUnixTimeStamp(oauth.YTClient.AccessTokenIssued.Value);
                }
                siTokenDetails.id = oauth.YTClient.ChannelId;
                siTokenDetails.name = oauth.Username;
                siTokenDetails.refresh = oauth.YTClient.RefreshToken;
                siTokenDetails.token = oauth.YTClient.AccessToken;
            }

            // With no channel id recorded yet, the client's channel id is stored and the profiles
            // are written again under the id-based key that SaveAuthToken and
            // btnSetStreamInfo_Click use.
            if (string.IsNullOrEmpty(channelId))
            {
                Channel.SetRtmpConfig("channel_id", channelId = oauth.YTClient.ChannelId);
                Host.StoreShareServiceData(this.ServiceId + channelId, this.ServiceProfiles.Serialize());
            }
        }

        /// <summary>
        /// Add a new tokenset to the ServiceProfiles
        /// </summary>
        internal void SaveAuthToken()
        {
            // Adds a profile for the current username and writes the whole list under ServiceId
            // plus the channel id, the key LoadTokenCredentials reads once channel_id is set.
            this.ServiceProfiles.Add(oauth.CreateNewAccount(oauth.Username));
            Host.StoreShareServiceData(this.ServiceId + oauth.YTClient.ChannelId, this.ServiceProfiles.Serialize());
        }

        /// <summary>
        /// Always true, so SetVideoBitrateLimits divides audio bitrates above 1000 by 1000.
        /// </summary>
        protected sealed override bool UseKbitAudioRate
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Pre-installed channels keep their display name; others get the menu name and the stream
        /// channel, so StreamChannel "chanA" gives "YouTube Live - chanA".
        /// </summary>
        public static void SetChannelDisplayName(string menuName, Channel channel, bool escapeAmpersand)
        {
            if (channel.IsPreInstalled) return;
            channel.DisplayName = MenuName + " - " + channel.StreamChannel;
        }

        #region stream and chat monitors      
        /// <summary>
        /// One monitor per form, created on first use by CreateStreamMonitor.
        /// </summary>
        public StreamMonitor YTMonitor;

        /// <summary>
        /// Returns no monitor when stream-key credentials are saved; otherwise it reuses or creates
        /// the form's monitor and sets its metrics callback again on every call.
        /// </summary>
        public override IStreamStat CreateStreamMonitor(string channelName)
        {
            if (this.oauth.HasSavedStreamKeyAuth(null))
                return null;

            if (YTMonitor == null)
                YTMonitor = new StreamMonitor(5000);

            YTMonitor.SetFetchChannelMetricsHandler(new BriviRa.StreamingSdk.StreamMonitor.FetchChannelMetricsDelegate(OnFetchChannelMetrics));
            return YTMonitor;
        }

        /// <summary>
        /// Metrics callback from the monitor; it passes control back to the monitor's ManageStatus.
        /// </summary>
        private void OnFetchChannelMetrics()
        {
            YTMonitor.ManageStatus();
        }
        #endregion

        /// <summary>
        /// Prepares a bandwidth test. In stream-key mode it only saves the resolution; in web mode
        /// it creates a temporary live stream, points the channel at its ingest address, and in
        /// both cases forces 640x360 until OnAfterTestBandwidth2 restores the saved size.
        /// </summary>
        protected override bool OnBeforeTestBandwidth2()
        {
            // Saved before the early return, so OnAfterTestBandwidth2 restores correct values in
            // either credential mode.
            origWidth = Channel.VideoWidth;
            origHeight = Channel.VideoHeight;
            if (rbAuthStreamKey.Checked) return true;

            Google.Apis.YouTube.v3.Data.LiveStream lstream = new Google.Apis.YouTube.v3.Data.LiveStream();
            bwTestId = null;
            bool retVal = CheckPort443(true);

            if (retVal)
            {
                using (new WaitCursor())
                {
                    // The configuration switch decides whether the frame rate is also sent when
                    // the test stream is created.
                    if (SetFpsInApiCall)
                    {
                        lstream = oauth.YTClient.InsertLiveStream(
                            "XSplit Bandwidth Test",
                            "Autogenerated stream for bandwidth testing.",
                            GoogleServicesAPI.YouTube.YouTubeClient.LiveStreamCdnResolution.SD360p,
                            GoogleServicesAPI.YouTube.YouTubeClient.LiveStreamCdnFrameRate.FPS30,
                            "rtmp");
                    }
                    else
                    {
                        lstream = oauth.YTClient.InsertLiveStream(
                        "XSplit Bandwidth Test",
                        "Autogenerated stream for bandwidth testing.",
                        GoogleServicesAPI.YouTube.YouTubeClient.LiveStreamCdnResolution.SD360p,
                        "rtmp");
                    }
                }

                // A null stream means the API call failed; the test is stopped and the last API
                // exception is shown.
                if (lstream == null)
                {
                    retVal = false;

                    ShowApiError(this,
                        oauth.LastYtException,
                        GetLocalizedText("msgAPIError", Properties.Resources.msgAPIError),
                        this.Text,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Exclamation);
                }
                else
                {
                    // Keeping the id lets OnAfterTestBandwidth2 delete the test stream; the
                    // channel's URL and stream name now point at the test ingest.
                    bwTestId = lstream.Id;
                    Channel.RtmpUrl = Channel.PreferredRtmpUrl = lstream.Cdn.IngestionInfo.IngestionAddress;
                    Channel.StreamName = lstream.Cdn.IngestionInfo.StreamName;
                }
            }

            // The test always runs at 640x360 with the default mixer resolution turned off,
            // whatever the channel's own size.
            Channel.VideoWidth = 640;
            Channel.VideoHeight = 360;
            Channel.DontUseDefaultMixerResolution = true;

            return retVal;
        }

        /// <summary>
        /// Channel size saved before a bandwidth test and written back after it.
        /// </summary>
        int origWidth, origHeight;

        /// <summary>
        /// Shows an API failure as readable text and returns the button pressed. Google API errors
        /// are mapped from their reason code, other exceptions show their message, and with no
        /// exception the default text is shown unless the simulated daily-limit switch is on.
        /// </summary>
        internal DialogResult ShowApiError(IWin32Window owner, Exception ytException, string defaultMessage, string title, System.Windows.Forms.MessageBoxButtons messageBoxButtons, MessageBoxIcon messageBoxIcon, string ingestionType = null)
        {
            DialogResult result = DialogResult.None;
            if (ytException != null)
            {
                // The exception always goes to the debug view; it is also written to the exception
                // log when devDebug is on.
                QuameLix.ControlLibrary.Utils.WriteToDebugView(string.Format("YouTube Live last exception: {0}", ytException), "devdebug");

                if (devDebug)
                {
                    QuameLix.ControlLibrary.Utils.LogException(ytException);
                }

                var googleApiException = ytException as Google.GoogleApiException;
                if (googleApiException != null)
                {
                    var reason = oAuthYouTubeLive.GetGoogleApiExceptionReason(googleApiException);
                    string message = null;

                    if (!string.IsNullOrEmpty(reason))
                    {
                        // Known reason codes map to localized messages; an unknown reason code is
                        // shown as it is.
                        switch (reason)
                        {
                            case "dailyLimitExceeded":
                                message = GetLocalizedText("msgDailyLimitExceeded");
                                break;
                            case "liveStreamingNotEnabled":
                                message = GetLocalizedText("msgTOSNotAccepted");
                                break;
                            case "backendError":
                                message = GetLocalizedText("msgAPIError");
                                break;
                            case "insufficientLivePermissions":
                                string insufficientLivePermissionsMsg = GetLocalizedText("msgInsufficientLivePermissions");
                                // The ingestion type fills the message's first placeholder with a
                                // leading space, for example " rtmp"; without one the placeholder
                                // becomes empty.
                                if (!string.IsNullOrEmpty(ingestionType))
                                {
                                    message = string.Format(insufficientLivePermissionsMsg, " " + ingestionType);
                                }
                                else
                                {
                                    message = string.Format(insufficientLivePermissionsMsg, "");
                                }
                                break;
                            case "authError":
                                message = GetLocalizedText("msgAuthExpiredOrInvalid");
                                break;
                            default:
                                message = reason;
                                break;
                        }
                    }

                    // Without a usable reason, the exception text is shortened to the line that
                    // carries the HTTP status, and that status marker is cut out.
                    if (string.IsNullOrEmpty(message))
                    {
                        message = googleApiException.Message;
                        if (!string.IsNullOrEmpty(message))
                        {
                            var split = message.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                            var httpStatus = string.Format("[{0}]", (int)googleApiException.HttpStatusCode);
                            // The second line is used only when it contains the bracketed status,
                            // such as "[403]"; otherwise the whole message is shown.
                            if (split.Count() >= 2 && split[1].Contains(httpStatus))
                            {
                                //usually in this form:
                                //"Google.GoogleApiException: Google.Apis.Requests.RequestError
                                //Quota Exceeded [403]"
                                message = split[1].Replace(httpStatus, "");
                            }
                        }
                    }

                    result = frmMessageBox.Show(owner, message, title, messageBoxButtons, messageBoxIcon);
                }
                else
                {
                    string ytExceptionMessage = null;
                    var invalidOperationException = ytException as InvalidOperationException;
                    // This exact InvalidOperationException message is shown as the localized
                    // expired-or-invalid text; any other exception shows its own message.
                    if (invalidOperationException != null && invalidOperationException.Message.Equals("The access token has expired but we can't refresh it"))
                    {
                        ytExceptionMessage = GetLocalizedText("msgAuthExpiredOrInvalid");
                    }
                    else
                    {
                        ytExceptionMessage = ytException.Message;
                    }
                    result = frmMessageBox.Show(owner, ytExceptionMessage, title, messageBoxButtons, messageBoxIcon);
                }
            }
            else
            {
                result = frmMessageBox.Show(owner, simulateLimitError ? GetLocalizedText("msgDailyLimitExceeded") : defaultMessage, title, messageBoxButtons, messageBoxIcon);
            }
            return result;
        }

        /// <summary>
        /// Restores the channel size saved before the test and deletes the temporary stream if one
        /// was created; it always reports success.
        /// </summary>
        protected override bool OnAfterTestBandwidth2()
        {
            Channel.VideoWidth = origWidth;
            Channel.VideoHeight = origHeight;

            if (!string.IsNullOrEmpty(bwTestId))
            {
                oauth.YTClient.DeleteLiveStream(bwTestId);
            }

            return true;
        }

        #region control events
        private void pictureBox1_MouseEnter(object sender, EventArgs e)
        {
            this.Cursor = Cursors.Hand;
        }

        private void pictureBox1_MouseLeave(object sender, EventArgs e)
        {
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Opens the YouTube home page through the shell, falling back to launching the default
        /// browser directly if the shell call throws Win32Exception.
        /// </summary>
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.youtube.com");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                //will use this hack only if the OS failed due to some reason
                BriviRa.Quamelix.AddinFramework.Utils.OpenLinkInBrowser(BriviRa.Quamelix.AddinFramework.Utils.GetDefaultBrowserPath(), "http://www.youtube.com");
            }

        }
        #endregion
        #region configuration load/save              
        Channel channelDefaultsInt;
        /// <summary>
        /// Caches the first ChannelDefaults2 value, so later reads return that same object.
        /// </summary>
        internal Channel ChannelDefaultsInt
        {
            get
            {
                if (channelDefaultsInt == null)
                    channelDefaultsInt = ChannelDefaults2;
                return channelDefaultsInt;
            }
        }

        /// <summary>
        /// Makes sure a Channel exists and, when editing, forces the YouTube Live defaults onto it.
        /// </summary>
        protected override void OnBeforeFixChannelSettings(bool isEditing)
        {
            base.OnBeforeFixChannelSettings(isEditing);

            // With no channel the form switches to adding mode and edits a clone of the defaults,
            // so the defaults object itself is never changed.
            if (this.Channel == null)
            {
                this.isAdding = true;

                if (this.Channel == null)
                {
                    this.Channel = ChannelDefaultsInt.Clone();
                }
                return;
            }

            if (isEditing)
            {
                // Pre-installed channels are reset from the defaults before the fixed fields below
                // are applied.
                if (this.Channel.IsPreInstalled)
                    this.Channel.CopyFrom2(this.ChannelDefaultsInt);

                this.Channel.CBR = this.ChannelDefaultsInt.CBR;
                this.Channel.KeyInt = this.ChannelDefaultsInt.KeyInt;
                decimal temp;
                // The stored bitrate is parsed without its "k" suffix, and the buffer is that
                // value times the multiplier: with a multiplier of 2, "4500k" gives "9000k"; an
                // unparseable value gives "0k".
                decimal.TryParse(this.Channel.MaxBitrate.Replace("k", ""), out temp);
                this.Channel.BufferSize = (MaxBitrateToBufferSizeMultiplier * temp).ToString("0k");

                this.Channel.ACodec = this.ChannelDefaultsInt.ACodec;
            }
        }
        #endregion
        #region control events
        /// <summary>
        /// The Speex entry is removed before the list is filled, so it is never offered.
        /// </summary>
        private void cboAudioCodec_BeforeDropdown(object sender, CancelEventArgs e)
        {
            if (this.AudioCodecs != null)
                this.AudioCodecs.Remove("libspeexext");
            
            FillAudioCodecList(cboAudioCodec);
        }

        /// <summary>
        /// Hides the balloon tip only when the cursor has really left the help icon.
        /// </summary>
        private void pbExtra_MouseLeave(object sender, EventArgs e)
        {
            // Returns early while the mouse position is still inside the computed rectangle, so
            // the tip is not hidden and shown again.
            if (this.RectangleToScreen(pbExtra.DisplayRectangle).Contains(Control.MousePosition)) return;
            if (balloonTip != null && !balloonTip.IsDisposed)
                balloonTip.Hide();
        }

        /// <summary>
        /// Moving over the icon repeats the enter logic, so the balloon follows the cursor.
        /// </summary>
        private void pbExtra_MouseMove(object sender, MouseEventArgs e)
        {
            pbExtra_MouseEnter(sender, e);
        }

        /// <summary>
        /// Places the balloon just above and left of the cursor and shows it if it is hidden.
        /// </summary>
        private void pbExtra_MouseEnter(object sender, EventArgs e)
        {
            Point p = Cursor.Position;
            // Moves the point 5 pixels left, scaled by DPI, and up by the balloon's height plus 5
            // scaled pixels, so the balloon's lower edge sits just above the cursor.
            p.Offset((int)(-5f * QuameLix.ControlLibrary.Utils.DpiScaleX), -balloonTip.Height - (int)(QuameLix.ControlLibrary.Utils.DpiScaleY * 5f));

            if (balloonTip != null && !balloonTip.IsDisposed)
            {
                balloonTip.Location = p;
                if (!balloonTip.Visible)
                    balloonTip.Show();
                balloonTip.BringToFront();
            }
        }
        #endregion                
        #region custom controls       
        /// <summary>
        /// Copies the visible bitrate into the base boxes, runs the base validation, then applies
        /// two limits: a hard minimum that fails validation, and a recommended minimum that the
        /// user may accept with OK.
        /// </summary>
        protected override bool ChannelIsValid2(bool isBwTesting)
        {
            numMaxBitrate2.AutoInput = true;
            // The base validation reads numMaxBitrate and numMaxBitrate2, so both get the visible
            // value first.
            numMaxBitrate.Value = numMaxBitrate2.Value = numMaxBitrate3.Value;
            bool valid = base.ChannelIsValid2(isBwTesting);
            if (valid && numMaxBitrate3.Value < minimumMaxrate)
            {
                // The message key is built by adding the mode box text to
                // "msgMaxBitrateIsTooLow_", so each mode can have its own text.
                frmMessageBox.Show(this, string.Format(GetLocalizedText("msgMaxBitrateIsTooLow_" + cboMode.Text), minimumMaxrate), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                numMaxBitrate3.Focus();
                valid = false;
            }

            // The recommendation is not checked during a bandwidth test.
            if (valid && !isBwTesting)
            {
                // Without an explicit output size, the mixer size found by SetBalloonTip is used.
                var videoWidth = _videoWidth == 0 && _videoHeight == 0 ? mixerWidth : _videoWidth;
                var videoHeight = _videoWidth == 0 && _videoHeight == 0 ? mixerHeight : _videoHeight;
                // Also returns a geometry array; the code uses geometry[0] as a ResListByFps key
                // and geometry[2] as the height shown in the message.
                var minimumBitrate = oAuthYouTubeLive.GetNewMaxBitrate(videoWidth, videoHeight, numMaxBitrate3.Value, (decimal)kbitAudioRateRounded, false, true, closestFps, out int[] geometry);

                if (numMaxBitrate3.Value < minimumBitrate)
                {
                    // For example geometry [1081, 1920, 1080] is shown as "1080p @ 60"; Cancel
                    // makes validation fail and focuses the bitrate box.
                    valid = frmMessageBox.Show(this, string.Format(GetLocalizedText("msgBelowMinBitrate", Properties.Resources.msgBelowMinBitrate), minimumBitrate, numMaxBitrate3.Value, string.Format("{0}p @ {1}", geometry[2], ResListByFps[geometry[0]])), this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK;
                    if (!valid)
                        numMaxBitrate3.Focus();
                }
            }
            return valid;
        }

        /// <summary>
        /// Writes fixed YouTube Live values into the channel, fills the stream-key fields, selects
        /// the credential mode, and after the base update sets the bitrate limits and clamps the
        /// stored bitrate into them.
        /// </summary>
        protected override void SetChannelToUi()
        {
            Channel.CBR = this.ChannelDefaults2.CBR;
            Channel.KeyInt = this.ChannelDefaults2.KeyInt;
            this.Channel.DontUseDefaultMixerFPS = false;
            this.Channel.DontUseDefaultMixerResolution = false;
            // The buffer is first set equal to the bitrate; SetChannelFromUi later stores the
            // multiplied value shown in lblNVBuffer.
            this.Channel.BufferSize = this.Channel.MaxBitrate;

            txtRtmpUrl1.Text = this.Channel.RtmpUrl;
            txtStreamKey1.Text = this.Channel.StreamName;
            txtStreamKey2.Text = this.Channel.GetRtmpConfig("verticalStreamKey");
            txtLink1.Text = this.Channel.Link;
            // Setting Checked to the value it already has raises no event, so the handler is
            // called directly to set the panel and layout for the loaded mode.
            rbAuthStreamKey.Checked = oauth.HasSavedStreamKeyAuth(Channel);
            rbAuthStreamKey_CheckedChanged(rbAuthStreamKey, EventArgs.Empty);
            base.SetChannelToUi();
            // The limits come from the channel's audio bitrate and must be set before the bitrate
            // value is clamped below.
            SetVideoBitrateLimits(Channel.ABitRate);
            decimal bitrateDecimal;
            decimal.TryParse(this.Channel.MaxBitrate.Replace("k", ""), NumberStyles.Float, NumberFormatInfo.CurrentInfo, out bitrateDecimal);
            // The parsed bitrate is raised to minimumMaxrate, lowered to the box maximum, then
            // raised to the larger of Minimum2 and Minimum; an unparseable value starts at 0 and
            // ends at the minimum.
            bitrateDecimal = Math.Max(bitrateDecimal, minimumMaxrate);

            if (bitrateDecimal > numMaxBitrate3.Maximum)
                bitrateDecimal = numMaxBitrate3.Maximum;

            decimal minimum = Math.Max(numMaxBitrate3.Minimum2, numMaxBitrate3.Minimum);

            if (bitrateDecimal < minimum)
                bitrateDecimal = minimum;

            numMaxBitrate3.Value = bitrateDecimal;
        }

        /// <summary>
        /// Reads the base settings first, then replaces the bitrate and buffer with this form's
        /// values and writes the stream-key fields.
        /// </summary>
        protected override void SetChannelFromUi()
        {
            base.SetChannelFromUi();

            this.Channel.MaxBitrate = numMaxBitrate3.Text + "k";
            // The buffer is taken from the label kept up to date by numMaxBitrate3_ValueChanged,
            // so it always matches the bitrate times the multiplier.
            this.Channel.BufferSize = lblNVBuffer.Text + "k";

            this.Channel.RtmpUrl = txtRtmpUrl1.Text;
            this.Channel.StreamName = txtStreamKey1.Text;
            // The vertical key is saved only in stream-key mode; in web mode it is set to null.
            this.Channel.SetRtmpConfig("verticalStreamKey", rbAuthStreamKey.Checked ? txtStreamKey2.Text : null);
            this.Channel.Link = txtLink1.Text;
        }

        /// <summary>
        /// This portion handles 'translation' of controls coming from the parent class
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void numMaxBitrate2_LocationChanged(object sender, EventArgs e)
        {
            // numMaxBitrate3 covers the base box numMaxBitrate2, so it follows that box's position
            // and size.
            numMaxBitrate3.Location = numMaxBitrate2.Location;
        }

        private void numMaxBitrate2_SizeChanged(object sender, EventArgs e)
        {
            numMaxBitrate3.Size = numMaxBitrate2.Size;
        }

        /// <summary>
        /// Every change is passed to the covered base box and to the buffer label: 4500 with a
        /// multiplier of 2 shows 9000.
        /// </summary>
        private void numMaxBitrate3_ValueChanged(object sender, EventArgs e)
        {
            numMaxBitrate2.Value = numMaxBitrate3.Value;
            lblNVBuffer.Text = (numMaxBitrate3.Value * MaxBitrateToBufferSizeMultiplier).ToString();
        }

        /// <summary>
        /// Upper bound of the video bitrate: MaxBitrate minus the rounded audio rate.
        /// </summary>
        int maximumMaxrate;
        /// <summary>
        /// Lower bound of the video bitrate: the minimum total rate minus the rounded audio rate;
        /// also used as Minimum2 and by ChannelIsValid2.
        /// </summary>
        int minimumMaxrate;
        /// <summary>
        /// Ceiling, in kbit/s, on video plus audio.
        /// </summary>
        const int MaxBitrate = 60000;

        /// <summary>
        /// An audio bitrate change shifts the video limits and forces the balloon tip to be rebuilt
        /// with the new audio rate.
        /// </summary>
        protected override void OnAudioBitrateChanged(object sender, CancelEventArgs e)
        {
            base.OnAudioBitrateChanged(sender, e);
            
            SetVideoBitrateLimits(cboAudioBitrate.Text);

            SetBalloonTip(true);
        }

        /// <summary>
        /// Parses the audio rate, rounds it up to a multiple of 10, and sets the bitrate bounds on
        /// all three bitrate boxes, moving the current value inside them.
        /// </summary>
        private void SetVideoBitrateLimits(string sAudioRate)
        {
            // Text that does not parse leaves the rate at 0, so the bounds then have nothing
            // subtracted.
            float.TryParse(sAudioRate, NumberStyles.Float, NumberFormatInfo.CurrentInfo, out kbitAudioRate);

            // Values above 1000 are taken as bit/s: "160000" becomes 160.
            if (kbitAudioRate > 1000 && UseKbitAudioRate)
            {
                kbitAudioRate /= 1000;
            }

            // 128 becomes 130 and 96 becomes 100.
            kbitAudioRateRounded = (float)Math.Ceiling(kbitAudioRate / 10d) * 10;
            int max = ResList.Max(r => r[4]);
            int min = 300;

            if (Allow60FpsForYouTubeLive)
            {
                max = (int)(max / 30m * 30 * FpsFactor + max);
                // With 60 fps allowed and a factor of 0.5, the 300 minimum becomes 300 / 30 * 30 *
                // 0.5 + 300 = 450.
                min = (int)(min / 30m * 30 * FpsFactor + min);
            }

            // With 130 kbit/s of audio the bounds are 60000 - 130 = 59870 and, with the 450
            // minimum, 450 - 130 = 320.
            maximumMaxrate = MaxBitrate - (int)kbitAudioRateRounded;
            minimumMaxrate = min - (int)kbitAudioRateRounded;

            // The maximum never drops below the current value, so Value stays within range.
            numMaxBitrate3.Maximum = Math.Max(numMaxBitrate3.Value, maximumMaxrate);
            // A default above the new maximum caps hardware encoders at that default; for software
            // encoders the default is raised to the maximum instead.
            if (DefaultMaxBitrate < numMaxBitrate3.Maximum)
            {
                if (isHw) numMaxBitrate3.Maximum = DefaultMaxBitrate;
                else DefaultMaxBitrate = (int)numMaxBitrate3.Maximum;
            }
            
            // Hard minimums are set to 0; the real lower bound is held in Minimum2 and applied
            // below.
            numMaxBitrate.Minimum = numMaxBitrate2.Minimum = numMaxBitrate3.Minimum = 0;

            // The current value is then moved into [minimumMaxrate, maximumMaxrate].
            if (numMaxBitrate3.Value > maximumMaxrate)
                numMaxBitrate3.Value = maximumMaxrate;
            else if (numMaxBitrate3.Value < minimumMaxrate)
                numMaxBitrate3.Value = minimumMaxrate;

            numMaxBitrate.Maximum = numMaxBitrate2.Maximum = numMaxBitrate3.Maximum;
            numMaxBitrate2.Minimum2 = numMaxBitrate3.Minimum2 = minimumMaxrate;
        }

        /// <summary>
        /// Only calls the base implementation.
        /// </summary>
        protected override void OnAudioFormatChanged(object sender, CancelEventArgs e)
        {
            base.OnAudioFormatChanged(sender, e);
        }

        /// <summary>
        /// Result of the last CheckPort443Int call; null until that method has run once.
        /// </summary>
        private bool? previousCheck443Result = null;
        internal bool? PreviousCheck443Result
        {
            get
            {
                return previousCheck443Result;
            }
        }

        /// <summary>
        /// Same as CheckPort443, but also stores the result for PreviousCheck443Result.
        /// </summary>
        internal bool CheckPort443Int(bool showPromptIfClosed)
        {
            previousCheck443Result = CheckPort443(showPromptIfClosed);
            return previousCheck443Result.Value;
        }

        static bool? allow60FpsForYouTubeLive = null;
        /// <summary>
        /// Reads the switch once, defaulting to true. When it is off, this first read also removes
        /// the 60 fps rows from ResList and their frame-rate entries, so every code reading those
        /// shared tables after that sees only 30 fps rows.
        /// </summary>
        internal static bool Allow60FpsForYouTubeLive
        {
            get
            {
                if (!allow60FpsForYouTubeLive.HasValue)
                {
                    allow60FpsForYouTubeLive = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig<bool>("YOUTUBE60FPS", "youtube60fps", true);
                    if (!allow60FpsForYouTubeLive.Value)
                    {
                        ResList.RemoveAll(l => ResHfrIds.Contains(l[0]));
                        foreach (int n in ResHfrIds)
                        {
                            ResListByFps.Remove(n);
                        }
                    }
                }
                return allow60FpsForYouTubeLive.Value;
            }
        }

        static List<decimal> supportedFps;
        /// <summary>
        /// Built once: 30 always, 60 only when the 60 fps switch is on.
        /// </summary>
        internal static List<decimal> SupportedFps
        {
            get
            {
                if (supportedFps == null)
                {
                    supportedFps = new List<decimal> { 30 };
                    if (Allow60FpsForYouTubeLive)
                    {
                        supportedFps.Add(60);
                    }
                }

                return supportedFps;
            }
        }

        static decimal? fpsFactor = null;
        /// <summary>
        /// Read once from configuration and kept for the life of the process.
        /// </summary>
        public static decimal FpsFactor
        {
            get
            {
                if (!fpsFactor.HasValue)
                {
                    fpsFactor = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig<decimal>(
                        "YOUTUBEFPSFACTOR",
                        "youtubefpsfactor",
                        0.5m); //default = 0.5 (X% of 30s res/bitrate is applied if its 60fps Xs res/bitrate)
                }
                return fpsFactor.Value;
            }
        }

        /// <summary>
        /// Cancels the reconfigure request and shows a message after the current event finishes,
        /// posted with BeginInvoke; the message uses the sender form as owner and title when it is
        /// a form.
        /// </summary>
        protected override void OnVideoEncodingReconfigClick(object sender, System.ComponentModel.CancelEventArgs e)
        {
            base.OnVideoEncodingReconfigClick(sender, e);
            e.Cancel = true;
            var owner = sender as Form;
            BeginInvoke(new Action(() =>
            {
                frmMessageBox.Show(owner, GetLocalizedText("msgNotAllowedToReconfigureVec"), owner != null ? owner.Text : this.Text);
            }));
            
        }

        /// <summary>
        /// Notes whether the old preset asked for a Main profile, lets the base switch codecs, and
        /// then makes sure the new preset and custom preset carry the profile form that suits the
        /// new encoder.
        /// </summary>
        private void cboCodec_SelectedIndexChanged(object sender, EventArgs e)
        {          
            // A preset of "a&ex:profile:main" splits into ["a", "ex:profile:main"]; a null or
            // empty preset gives an empty array.
            string[] asPreset = string.IsNullOrEmpty(_preset) == false ? _preset.Split(new string[] { "&" }, StringSplitOptions.None) : new string[] { };//[ "ex:profile:0", "param3:value3" ]
            // Only the main, 77 and 100 profile tokens count; other profile values do not trigger
            // the carry-over.
            bool bProfileFound = asPreset.Contains("ex:profile:main") || asPreset.Contains("ex:profile:77") || asPreset.Contains("ex:profile:100");

            base.cboCodec_SelectedIndexChanged(sender, e);

            // Read after the base handler, so it describes the preset of the newly selected codec.
            bool bIsProfileStatementExistsInPreset = _preset.Contains("ex:profile:");
            if (cboCodec.SelectedIndex != -1)
            {
                // With no selection (index -1) the custom preset is not touched.
                bool bIsProfileStatementExistsInCustomPreset = _customPreset[cboCodec.SelectedIndex].Contains("ex:profile:");
                if (bProfileFound == true)
                {
                    string sProfile = string.Empty;

                    // x264 gets "&ex:profile:main"; QuickSync, NVENC and VCE get "&ex:profile:77";
                    // other encoders get an empty suffix.
                    if (Regex.IsMatch(vCodecKey, "x264", RegexOptions.IgnoreCase))
                    {
                        sProfile = "&ex:profile:main";
                    }
                    else if (isQS || isNV || isVCE)
                    {
                        sProfile = "&ex:profile:77";
                    }

                    // The suffix is added only where no profile token exists yet, so an existing
                    // profile is never duplicated.
                    if (bIsProfileStatementExistsInPreset == false)
                    {
                        _preset = _preset + sProfile;
                    }

                    if (bIsProfileStatementExistsInCustomPreset == false)
                    {
                        _customPreset[cboCodec.SelectedIndex] = _customPreset[cboCodec.SelectedIndex] + sProfile;
                    }
                }
            }

            // Codec changes can change isHw, which changes how the maximum is set, so the limits
            // are worked out again.
            SetVideoBitrateLimits(cboAudioBitrate.Text);

            // Converts between the two profile notations: x264 uses "main", the hardware encoders
            // use "77".
            if (Regex.IsMatch(vCodecKey, "x264", RegexOptions.IgnoreCase))
            {
                _preset = _preset.Replace("ex:profile:77", "ex:profile:main");
            }
            else if (isQS || isNV || isVCE)
            {
                _preset = _preset.Replace("ex:profile:main", "ex:profile:77");
            }

            if (!isHw)
            {
                // Software encoders drop every "ex:name:" token: "x&ex:name:gpu1&y" becomes "x&y".
                _preset = Regex.Replace(_preset, @"(&?ex:name:[^&]+)", "");
            }
        }

        static bool? setFpsInApiCall;
        /// <summary>
        /// Read once, default false; decides which InsertLiveStream overload the bandwidth test
        /// uses.
        /// </summary>
        internal static bool SetFpsInApiCall
        {
            get
            {
                if (!setFpsInApiCall.HasValue)
                {
                    setFpsInApiCall = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig<bool>("SETFPSINYTLAPICALL", "setfpsinytlapicall", false);
                }
                return setFpsInApiCall.Value;
            }
        }

        /// <summary>
        /// Keeps the first codec resolution and adds ResList 30 fps sizes that the codec can
        /// handle. With a single remaining resolution or an NVENC codec, every size up to the
        /// largest is added; otherwise only sizes between the smallest and largest. Sizes already
        /// selected on the host are reused as clones.
        /// </summary>
        protected override ResolutionList MergeSupportedResolutions(ResolutionList codecSupportedResolutions)
        {
            // The list is cloned, so RemoveAt and Sort below do not change the caller's list.
            ResolutionList supportedSourceResolutions = (ResolutionList)codecSupportedResolutions.Clone();
            // The first entry always comes first in the result and is never compared with the
            // table.
            ResolutionList retVal = new ResolutionList() { (Resolution)supportedSourceResolutions[0] };
            supportedSourceResolutions.RemoveAt(0);

            // For NVENC only the upper bound is applied, so lower table sizes are added even when
            // the codec lists a higher minimum.
            if (supportedSourceResolutions.Count == 1 || cboCodecValue.StartsWith("libh264nv", StringComparison.InvariantCultureIgnoreCase))
            {
                Resolution res;
                if (supportedSourceResolutions.Count == 1)
                {
                    res = supportedSourceResolutions[0];
                }
                else
                {
                    if (supportedSourceResolutions.Count > 1)
                    {
                        supportedSourceResolutions.Sort();
                    }
                    res = supportedSourceResolutions[supportedSourceResolutions.Count - 1];
                }

                int w = res.Width, h = res.Height;

                // Rows are visited in table order, so the result after the first entry grows from
                // smaller to larger sizes.
                for (int i = 0; i < ResList.Count; i++)
                {
                    var r = ResList[i];
                    // 60 fps rows are skipped; the 30 fps row of the same size already covers
                    // them.
                    if (!ResHfrIds.Contains(r[0]))
                    {
                        int pw = r[1];
                        int ph = r[2];
                        // Compared by pixel area: with a largest size of 1280x720, rows 426x240
                        // through 1280x720 pass, and the exact match adds the codec's own object.
                        if (pw * ph <= w * h)
                        {
                            if (pw == w && ph == h)
                            {
                                retVal.Add(res);
                            }
                            else
                            {
                                // A size already selected on the host is cloned so its settings
                                // carry over; any other size is created new.
                                var res2 = Host.SelectedResolutions.Find(sr2 => sr2.Width == pw && sr2.Height == ph);
                                if (res2 == null)
                                {
                                    retVal.Add(new Resolution { Width = pw, Height = ph });
                                }
                                else
                                {
                                    retVal.Add((Resolution)res2.Clone());
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The first and last items after sorting are used as bounds. With remaining sizes
                // 640x360 and 1920x1080, the 240 row is left out, 640x360 and 1920x1080 add the
                // codec's own objects, and 854x480 and 1280x720 come from the host or are created.
                supportedSourceResolutions.Sort();
                var maxRes = supportedSourceResolutions[supportedSourceResolutions.Count - 1];
                var minRes = supportedSourceResolutions[0];
                var wMax = maxRes.Width;
                var hMax = maxRes.Height;
                var wMin = minRes.Width;
                var hMin = minRes.Height;

                for (int i = 0; i < ResList.Count; i++)
                {
                    var r = ResList[i];
                    if (!ResHfrIds.Contains(r[0]))
                    {
                        int pw = r[1];
                        int ph = r[2];
                        if (pw * ph <= wMax * hMax && pw * ph >= wMin * hMin)
                        {
                            if (pw == wMax && ph == hMax)
                            {
                                retVal.Add(maxRes);
                            }
                            else if (pw == wMin && ph == hMin)
                            {
                                retVal.Add(minRes);
                            }
                            else
                            {
                                var res2 = Host.SelectedResolutions.Find(sr2 => sr2.Width == pw && sr2.Height == ph);
                                if (res2 == null)
                                {
                                    retVal.Add(new Resolution { Width = pw, Height = ph });
                                }
                                else
                                {
                                    retVal.Add((Resolution)res2.Clone());
                                }
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        static bool? youtubeListDefaultStream;
        /// <summary>
        /// Read once, default false; when on, sign-in also requires a default live broadcast.
        /// </summary>
        internal static bool YoutubeListDefaultStream
        {
            get
            {
                if (!youtubeListDefaultStream.HasValue)
                {
                    youtubeListDefaultStream = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig<bool>("", "youtubelistdefaultstream", false);
                }
                return youtubeListDefaultStream.Value;
            }
        }

        static bool? _simulateLimitError;
        /// <summary>
        /// Read once, default false; when on, sign-in fails at the broadcast stage and error
        /// dialogs show the daily-limit text.
        /// </summary>
        private static bool simulateLimitError
        {
            get
            {
                if (!_simulateLimitError.HasValue)
                {
                    _simulateLimitError = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig<bool>(null, "ytlsimerr-dailylimitexceeded", false);
                }
                return _simulateLimitError.Value;
            }
        }

        /// <summary>
        /// Handles both radio buttons: shows and enables the stream-key panel only in stream-key
        /// mode and, if the panel overlaps the video group, moves the lower controls down and grows
        /// the form.
        /// </summary>
        private void rbAuthStreamKey_CheckedChanged(object sender, EventArgs e)
        {
            pnlStreamKeyAuth.Visible = pnlStreamKeyAuth.Enabled = rbAuthStreamKey.Checked;

            if (rbAuthStreamKey.Checked)
            {
                pnlStreamKeyAuth.BringToFront();

                // After one shift the panel no longer reaches the video group, so switching modes
                // again moves nothing a second time.
                if (pnlStreamKeyAuth.Bottom > grpVideoEncoding.Top)
                {
                    txtUsername.Text = txtName1.Text = Channel.Username;
                    // If the panel ends 67 pixels below the group's top and ScaleY is 1,
                    // everything below moves down by 67 + 6 = 73 pixels.
                    int iOffset = pnlStreamKeyAuth.Bottom - grpVideoEncoding.Top;
                    float ovScaleY = Overlay.ScaleY;
                    int iScaledOffset = (int)(iOffset + 6 * ovScaleY);
                    grpVideoEncoding.Top += iScaledOffset;
                    grpAudioEncoding.Top += iScaledOffset;
                    grpNetworkConnection.Top += iScaledOffset;
                    lblNote.Top += iScaledOffset;
                    pnlMainBorder.Height += iScaledOffset;
                    chkRecordStream.Top += iScaledOffset;
                    lblVersion.Top += iScaledOffset;
                    flpMultitrack.Top += iScaledOffset;
                    flpStreamDelay.Top += iScaledOffset;
                    lnkSignUpHere.Top += iScaledOffset;
                    // The form grows by the same amount, so the moved controls stay visible.
                    this.Height = this.Height + iScaledOffset;

                    pnlMainBorder.Refresh();
                }
            }
            else
            {
                // In web mode the hidden panel is also sent behind the other controls.
                pnlStreamKeyAuth.SendToBack();
            }
        }

        /// <summary>
        /// Shared by both stream key boxes; only the box with focus shows its key.
        /// </summary>
        private void txtStreamName_Enter(object sender, EventArgs e)
        {
            (sender as QuameLix.ControlLibrary.BorderlessTextField).PasswordChar = unmaskChar;
        }

        private void txtStreamName_Leave(object sender, EventArgs e)
        {
            (sender as QuameLix.ControlLibrary.BorderlessTextField).PasswordChar = maskChar;
        }

        private void pbAuthHelp_Click(object sender, EventArgs e)
        {
            QuameLix.ControlLibrary.Utils.OpenLinkInBrowser(authHelpUrl);
        }

        private void pbVerticalStreamKeyHelp_Click(object sender, EventArgs e)
        {
            QuameLix.ControlLibrary.Utils.OpenLinkInBrowser("https://help.example/stream-auth#3-getting-your-stream-credentials-stream-url-and-stream-name");
        }

        /// <summary>
        /// Keeps the bandwidth-test panel 4 scaled pixels to the right of the auto-sized button.
        /// </summary>
        private void btnSetStreamInfo_SizeChanged(object sender, EventArgs e)
        {
            pnlBwTest.Left = btnSetStreamInfo.Right + (int)(4 * QuameLix.ControlLibrary.Overlay.ScaleX);            
        }

        /// <summary>
        /// Validates with the current credentials, then loads the stream info stored for this
        /// channel, shows the pre-stream dialog and stores the edited values only when OK is
        /// pressed.
        /// </summary>
        private void btnSetStreamInfo_Click(object sender, EventArgs e)
        {
            if (OnBeforeValidate(false))
            {
                BriviRa.Quamelix.AddinFramework.StartStreamArgs args = new BriviRa.Quamelix.AddinFramework.StartStreamArgs
                {
                    Channel = Channel
                };

                // Same key as the token storage: ServiceId plus the YouTube channel id.
                var konfigKey = this.ServiceId + oauth.YTClient.ChannelId;

                oauth.getPrestreamParams(konfigKey, out string streamTitle, out string startDate, out string cdn_type, out string description, out string audience, out string category, out bool kids, out bool mobile, out bool unlisted, out string privacy, out bool fresh, out bool enableAutoStart, out bool isPrivate, out string privacyPolicyUrl, out bool isSlate);

                if (DialogResult.OK == oauth.showPrestreamDialog(args, ref fresh, ref cdn_type, ref startDate, ref kids, ref mobile, ref privacy, ref unlisted, ref audience, ref streamTitle, ref description, ref category, ref enableAutoStart, ref isPrivate, out bool skipSave, ref privacyPolicyUrl, ref isSlate, "editchannel"))
                {
                    oauth.setPrestreamParams(fresh, streamTitle, startDate, cdn_type, description, audience, category, privacy, kids, mobile, unlisted, enableAutoStart, isPrivate, privacyPolicyUrl, isSlate);
                }
            }               
        }        
        #endregion
        #region windows designer ui       

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (this.pictureBox1 != null)
            {
                this.pictureBox1.MouseLeave -= new System.EventHandler(this.pictureBox1_MouseLeave);
                this.pictureBox1.Click -= new System.EventHandler(this.pictureBox1_Click);
                this.pictureBox1.MouseEnter -= new System.EventHandler(this.pictureBox1_MouseEnter);

                if (this.pictureBox1.Image != null)
                {
                    this.pictureBox1.Image.Dispose();
                    this.pictureBox1.Image = null;
                }
            }

            if (this.pbExtra != null)
            {
                this.pbExtra.MouseLeave -= new System.EventHandler(this.pbExtra_MouseLeave);
                this.pbExtra.MouseMove -= new System.Windows.Forms.MouseEventHandler(this.pbExtra_MouseMove);
                this.pbExtra.MouseEnter -= new System.EventHandler(this.pbExtra_MouseEnter);
                // The designer also wires Click to the enter handler, so that subscription is
                // removed too.
                this.pbExtra.Click -= new System.EventHandler(this.pbExtra_MouseEnter);

                if (this.pbExtra.Image != null)
                {
                    this.pbExtra.Image.Dispose();
                    this.pbExtra.Image = null;
                }
            }

            if (this.numMaxBitrate2 != null)
            {
                this.numMaxBitrate2.LocationChanged -= new System.EventHandler(this.numMaxBitrate2_LocationChanged);
                this.numMaxBitrate2.SizeChanged -= new System.EventHandler(this.numMaxBitrate2_SizeChanged);
            }

            if (this.numMaxBitrate3 != null)
            {
                this.numMaxBitrate3.ValueChanged -= new System.EventHandler(this.numMaxBitrate3_ValueChanged);
            }

            if (btnBwTest != null)
            {
                this.btnBwTest.Click -= this._btnTestBwClickHandler;
            }
            
            if (rbAuthToken != null)
            {
                rbAuthToken.CheckedChanged -= rbAuthStreamKey_CheckedChanged;
            }

            if (rbAuthStreamKey != null)
            {
                rbAuthStreamKey.CheckedChanged -= rbAuthStreamKey_CheckedChanged;
            }

            if (txtStreamKey1 != null)
            {
                txtStreamKey1.Enter -= txtStreamName_Enter;
                txtStreamKey1.Leave -= txtStreamName_Leave;
            }

            if (txtStreamKey2 != null)
            {
                txtStreamKey2.Enter -= txtStreamName_Enter;
                txtStreamKey2.Leave -= txtStreamName_Leave;
            }

            if (pbAuthHelp != null)
            {
                if (pbAuthHelp.Image != null)
                {
                    this.pbAuthHelp.Image.Dispose();
                    this.pbAuthHelp.Image = null;
                }
                this.pbAuthHelp.Click -= pbAuthHelp_Click;
            }

            if (pbVerticalStreamKeyHelp != null)
            {
                if (pbVerticalStreamKeyHelp.Image != null)
                {
                    this.pbVerticalStreamKeyHelp.Image.Dispose();
                    this.pbVerticalStreamKeyHelp.Image = null;
                }
                this.pbVerticalStreamKeyHelp.Click -= pbVerticalStreamKeyHelp_Click;
            }

            // Unlike the other controls, this button is not null-checked before its handlers are
            // removed.
            btnSetStreamInfo.SizeChanged -= btnSetStreamInfo_SizeChanged;
            btnSetStreamInfo.Click -= btnSetStreamInfo_Click;

            // Clears the base reference to the oauth helper before the base disposes.
            StreamAuth = null;
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Visible bitrate box drawn over the base numMaxBitrate2, whose position and size it
        /// copies.
        /// </summary>
        private QuameLix.ControlLibrary.NumericUpDownEx2 numMaxBitrate3;
        private System.Windows.Forms.ComboBox cboCategory;
        private System.Windows.Forms.ComboBox cboPrivacy;
        private System.Windows.Forms.Label lblNote;
        public System.Windows.Forms.PictureBox pbExtra;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Panel pnlStreamKeyAuth;
        private QuameLix.ControlLibrary.BorderlessTextField txtStreamKey1;
        private System.Windows.Forms.Label lblStreamKey1;
        private QuameLix.ControlLibrary.BorderlessTextField txtRtmpUrl1;
        private System.Windows.Forms.Label lblRtmpUrl1;
        private QuameLix.ControlLibrary.BorderlessTextField txtName1;
        private System.Windows.Forms.Label lblName1;
        private QuameLix.ControlLibrary.BorderlessTextField txtStreamKey2;
        private System.Windows.Forms.Label lblStreamKey2;
        private System.Windows.Forms.Button btnBwTest;
        private QuameLix.ControlLibrary.LinkLabelEx lnkUsername;
        private System.Windows.Forms.FlowLayoutPanel flpCredentialTypes;
        private System.Windows.Forms.RadioButton rbAuthToken;
        private System.Windows.Forms.RadioButton rbAuthStreamKey;
        public System.Windows.Forms.PictureBox pbAuthHelp;
        private System.Windows.Forms.Label lblCredentialType;
        public System.Windows.Forms.PictureBox pbVerticalStreamKeyHelp;
        private QuameLix.ControlLibrary.BorderlessTextField txtLink1;
        private System.Windows.Forms.Label lblLink1;
        private System.Windows.Forms.Button btnSetStreamInfo;


        /// <summary>
        /// Designer-generated layout; it also wires most control event handlers, which Dispose
        /// removes again.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmYouTubeLive));
            this.cboCategory = new System.Windows.Forms.ComboBox();
            this.cboPrivacy = new System.Windows.Forms.ComboBox();
            this.lblNote = new System.Windows.Forms.Label();
            this.pbExtra = new System.Windows.Forms.PictureBox();
            this.numMaxBitrate3 = new QuameLix.ControlLibrary.NumericUpDownEx2();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.lnkUsername = new QuameLix.ControlLibrary.LinkLabelEx();
            this.flpCredentialTypes = new System.Windows.Forms.FlowLayoutPanel();
            this.rbAuthToken = new System.Windows.Forms.RadioButton();
            this.rbAuthStreamKey = new System.Windows.Forms.RadioButton();
            this.pbAuthHelp = new System.Windows.Forms.PictureBox();
            this.lblCredentialType = new System.Windows.Forms.Label();
            this.pnlStreamKeyAuth = new System.Windows.Forms.Panel();
            this.txtLink1 = new QuameLix.ControlLibrary.BorderlessTextField();
            this.lblLink1 = new System.Windows.Forms.Label();
            this.pbVerticalStreamKeyHelp = new System.Windows.Forms.PictureBox();
            this.txtStreamKey1 = new QuameLix.ControlLibrary.BorderlessTextField();
            this.lblStreamKey1 = new System.Windows.Forms.Label();
            this.txtRtmpUrl1 = new QuameLix.ControlLibrary.BorderlessTextField();
            this.lblRtmpUrl1 = new System.Windows.Forms.Label();
            this.txtName1 = new QuameLix.ControlLibrary.BorderlessTextField();
            this.lblName1 = new System.Windows.Forms.Label();
            this.txtStreamKey2 = new QuameLix.ControlLibrary.BorderlessTextField();
            this.lblStreamKey2 = new System.Windows.Forms.Label();
            this.btnBwTest = new System.Windows.Forms.Button();
            this.btnSetStreamInfo = new System.Windows.Forms.Button();
            this.grpChannelCustom.SuspendLayout();
            this.grpChannel.SuspendLayout();
            this.grpVideoEncoding.SuspendLayout();
            this.grpAudioEncoding.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.pnlBwTest.SuspendLayout();
            this.pnlMainBorder.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate)).BeginInit();
            this.pnlNConfigure.SuspendLayout();
            this.pnlNExtra.SuspendLayout();
            this.pnlNBuffer.SuspendLayout();
            this.pnlNResolution.SuspendLayout();
            this.pnlNPreset.SuspendLayout();
            this.pnlNMaxKeyint.SuspendLayout();
            this.pnlNQuality.SuspendLayout();
            this.pnlStrictCBR.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate2)).BeginInit();
            this.flpStreamDelay.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).BeginInit();
            this.pnlNFPS.SuspendLayout();
            this.grpNetworkConnection.SuspendLayout();
            this.flpMultitrack.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbExtra)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate3)).BeginInit();
            this.flowLayoutPanel1.SuspendLayout();
            this.flpCredentialTypes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbAuthHelp)).BeginInit();
            this.pnlStreamKeyAuth.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbVerticalStreamKeyHelp)).BeginInit();
            this.SuspendLayout();
            // 
            // lblIngest
            // 
            this.lblIngest.Location = new System.Drawing.Point(7, -18);
            this.lblIngest.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblIngest.Visible = false;
            // 
            // cboIngest
            // 
            this.cboIngest.Location = new System.Drawing.Point(89, -21);
            this.cboIngest.Margin = new System.Windows.Forms.Padding(4);
            this.cboIngest.Size = new System.Drawing.Size(342, 21);
            this.cboIngest.Visible = false;
            // 
            // grpChannelCustom
            // 
            this.grpChannelCustom.Enabled = false;
            this.grpChannelCustom.Location = new System.Drawing.Point(71, 12);
            this.grpChannelCustom.Margin = new System.Windows.Forms.Padding(4);
            this.grpChannelCustom.Padding = new System.Windows.Forms.Padding(4);
            this.grpChannelCustom.Size = new System.Drawing.Size(601, 151);
            this.grpChannelCustom.TabIndex = 34;
            this.grpChannelCustom.Text = "";
            // 
            // cboFlashUserAgent2
            // 
            this.cboFlashUserAgent2.Margin = new System.Windows.Forms.Padding(2);
            // 
            // txtName
            // 
            this.txtName.Margin = new System.Windows.Forms.Padding(5);
            this.txtName.Size = new System.Drawing.Size(523, 20);
            this.txtName.TabStop = false;
            // 
            // lblDescription
            // 
            this.lblDescription.Location = new System.Drawing.Point(51, 43);
            this.lblDescription.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblDescription.Size = new System.Drawing.Size(167, 20);
            // 
            // txtLink
            // 
            this.txtLink.Margin = new System.Windows.Forms.Padding(5);
            this.txtLink.Size = new System.Drawing.Size(523, 20);
            // 
            // txtDescription
            // 
            this.txtDescription.Margin = new System.Windows.Forms.Padding(5);
            this.txtDescription.Size = new System.Drawing.Size(523, 20);
            // 
            // txtStreamName
            // 
            this.txtStreamName.Margin = new System.Windows.Forms.Padding(5);
            this.txtStreamName.Size = new System.Drawing.Size(368, 20);
            // 
            // txtRtmpUrl
            // 
            this.txtRtmpUrl.Margin = new System.Windows.Forms.Padding(5);
            this.txtRtmpUrl.Size = new System.Drawing.Size(523, 20);
            // 
            // grpChannel
            // 
            this.grpChannel.Controls.Add(this.btnSetStreamInfo);
            this.grpChannel.Controls.Add(this.lnkUsername);
            this.grpChannel.Controls.Add(this.cboPrivacy);
            this.grpChannel.Controls.Add(this.cboCategory);
            this.grpChannel.Controls.Add(this.lblCredentialType);
            this.grpChannel.Controls.Add(this.flpCredentialTypes);
            this.grpChannel.Location = new System.Drawing.Point(83, 16);
            this.grpChannel.Margin = new System.Windows.Forms.Padding(5);
            this.grpChannel.Padding = new System.Windows.Forms.Padding(5);
            this.grpChannel.Size = new System.Drawing.Size(519, 97);
            this.grpChannel.Controls.SetChildIndex(this.txtUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.flpCredentialTypes, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblCredentialType, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboCategory, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboPrivacy, 0);
            this.grpChannel.Controls.SetChildIndex(this.cboStreamChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.txtPassword, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblLiveUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblStreamChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblLivePassword, 0);
            this.grpChannel.Controls.SetChildIndex(this.pnlBwTest, 0);
            this.grpChannel.Controls.SetChildIndex(this.lblChannel, 0);
            this.grpChannel.Controls.SetChildIndex(this.lnkUsername, 0);
            this.grpChannel.Controls.SetChildIndex(this.btnSetStreamInfo, 0);
            // 
            // chkRecordStream
            // 
            this.chkRecordStream.Location = new System.Drawing.Point(80, 338);
            this.chkRecordStream.Margin = new System.Windows.Forms.Padding(5);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(535, 450);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(5);
            this.btnCancel.TabIndex = 11;
            // 
            // btnOK
            // 
            this.btnOK.Location = new System.Drawing.Point(454, 450);
            this.btnOK.Margin = new System.Windows.Forms.Padding(5);
            this.btnOK.TabIndex = 10;
            // 
            // lblStreamChannel
            // 
            this.lblStreamChannel.Location = new System.Drawing.Point(-1, 252);
            this.lblStreamChannel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblStreamChannel.TabIndex = 2;
            // 
            // txtUsername
            // 
            this.txtUsername.Enabled = false;
            this.txtUsername.Margin = new System.Windows.Forms.Padding(5);
            this.txtUsername.Size = new System.Drawing.Size(350, 20);
            this.txtUsername.TabStop = false;
            this.txtUsername.Visible = false;
            // 
            // lblLiveUsername
            // 
            this.lblLiveUsername.Location = new System.Drawing.Point(5, 44);
            this.lblLiveUsername.Size = new System.Drawing.Size(102, 21);
            this.lblLiveUsername.TabIndex = 2;
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(89, 192);
            this.txtPassword.Margin = new System.Windows.Forms.Padding(5);
            this.txtPassword.Size = new System.Drawing.Size(561, 20);
            this.txtPassword.Visible = false;
            // 
            // lblLivePassword
            // 
            this.lblLivePassword.Location = new System.Drawing.Point(7, 195);
            this.lblLivePassword.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLivePassword.Visible = false;
            // 
            // cboStreamChannel
            // 
            this.cboStreamChannel.Location = new System.Drawing.Point(65, 252);
            this.cboStreamChannel.Margin = new System.Windows.Forms.Padding(5);
            this.cboStreamChannel.TabIndex = 3;
            // 
            // grpVideoEncoding
            // 
            this.grpVideoEncoding.Controls.Add(this.flowLayoutPanel1);
            this.grpVideoEncoding.Controls.Add(this.numMaxBitrate3);
            this.grpVideoEncoding.Location = new System.Drawing.Point(83, 119);
            this.grpVideoEncoding.Margin = new System.Windows.Forms.Padding(5);
            this.grpVideoEncoding.Padding = new System.Windows.Forms.Padding(5);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNFPS, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.cboCodec1, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.lblNCodec, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.lblNMaxBitrate, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.numMaxBitrate, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.lblQMode, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.cboMode, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.txtnumBitrate, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlStrictCBR, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNQuality, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNMaxKeyint, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNPreset, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNResolution, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNBuffer, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNExtra, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.pnlNConfigure, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.numMaxBitrate2, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.numMaxBitrate3, 0);
            this.grpVideoEncoding.Controls.SetChildIndex(this.flowLayoutPanel1, 0);
            // 
            // grpAudioEncoding
            // 
            this.grpAudioEncoding.Location = new System.Drawing.Point(83, 200);
            this.grpAudioEncoding.Margin = new System.Windows.Forms.Padding(5);
            this.grpAudioEncoding.Padding = new System.Windows.Forms.Padding(5);
            this.grpAudioEncoding.Size = new System.Drawing.Size(519, 46);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::YouTubeLive.Properties.Resources.Vert_Youtube;
            this.pictureBox1.Location = new System.Drawing.Point(12, 10);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(0);
            this.pictureBox1.Size = new System.Drawing.Size(63, 47);
            this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click);
            this.pictureBox1.MouseEnter += new System.EventHandler(this.pictureBox1_MouseEnter);
            this.pictureBox1.MouseLeave += new System.EventHandler(this.pictureBox1_MouseLeave);
            // 
            // lnkSignUpHere
            // 
            this.lnkSignUpHere.LinkArea = new System.Windows.Forms.LinkArea(0, 47);
            this.lnkSignUpHere.Location = new System.Drawing.Point(80, 428);
            this.lnkSignUpHere.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.lnkSignUpHere.Size = new System.Drawing.Size(233, 13);
            this.lnkSignUpHere.Tag = "https://help.example/live-info";
            this.lnkSignUpHere.Text = "Click here to find out more about YouTube Live.";
            // 
            // pnlBwTest
            // 
            this.pnlBwTest.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            this.pnlBwTest.AutoSize = true;
            this.pnlBwTest.Location = new System.Drawing.Point(199, 68);
            this.pnlBwTest.Size = new System.Drawing.Size(90, 23);
            this.pnlBwTest.TabIndex = 5;
            // 
            // lblTestBW
            // 
            this.lblTestBW.AutoSize = true;
            this.lblTestBW.Margin = new System.Windows.Forms.Padding(0);
            this.lblTestBW.MinimumSize = new System.Drawing.Size(86, 23);
            this.lblTestBW.Padding = new System.Windows.Forms.Padding(3);
            this.lblTestBW.Size = new System.Drawing.Size(86, 23);
            // 
            // txtnumBitrate
            // 
            this.txtnumBitrate.Margin = new System.Windows.Forms.Padding(4);
            // 
            // cboMode
            // 
            this.cboMode.Margin = new System.Windows.Forms.Padding(2);
            // 
            // cboAudioCodec
            // 
            this.cboAudioCodec.Location = new System.Drawing.Point(51, 19);
            this.cboAudioCodec.Margin = new System.Windows.Forms.Padding(4);
            this.cboAudioCodec.Size = new System.Drawing.Size(147, 21);
            // 
            // lblNACodec
            // 
            this.lblNACodec.Location = new System.Drawing.Point(3, 19);
            this.lblNACodec.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            // 
            // cboAudioBitrate
            // 
            this.cboAudioBitrate.Location = new System.Drawing.Point(275, 19);
            this.cboAudioBitrate.Margin = new System.Windows.Forms.Padding(4);
            // 
            // cboAudioFormat
            // 
            this.cboAudioFormat.Location = new System.Drawing.Point(400, 19);
            this.cboAudioFormat.Margin = new System.Windows.Forms.Padding(4);
            // 
            // lblNAudioBitrate
            // 
            this.lblNAudioBitrate.Location = new System.Drawing.Point(200, 19);
            this.lblNAudioBitrate.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            // 
            // lblNAudioFormat
            // 
            this.lblNAudioFormat.Location = new System.Drawing.Point(352, 19);
            this.lblNAudioFormat.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            // 
            // pnlMainBorder
            // 
            this.pnlMainBorder.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.pnlMainBorder.Controls.Add(this.lblNote);
            this.pnlMainBorder.Location = new System.Drawing.Point(80, 12);
            this.pnlMainBorder.Margin = new System.Windows.Forms.Padding(5);
            this.pnlMainBorder.Size = new System.Drawing.Size(525, 319);
            // 
            // numMaxBitrate
            // 
            this.numMaxBitrate.Margin = new System.Windows.Forms.Padding(5);
            // 
            // lblVideoEncoding
            // 
            this.lblVideoEncoding.Location = new System.Drawing.Point(4, 0);
            this.lblVideoEncoding.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            // 
            // lblAudioEncoding
            // 
            this.lblAudioEncoding.Location = new System.Drawing.Point(6, 0);
            this.lblAudioEncoding.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            // 
            // lblVersion
            // 
            this.lblVersion.Location = new System.Drawing.Point(495, 338);
            this.lblVersion.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            // 
            // numMaxBitrate2
            // 
            this.numMaxBitrate2.Margin = new System.Windows.Forms.Padding(5);
            this.numMaxBitrate2.LocationChanged += new System.EventHandler(this.numMaxBitrate2_LocationChanged);
            this.numMaxBitrate2.SizeChanged += new System.EventHandler(this.numMaxBitrate2_SizeChanged);
            // 
            // flpStreamDelay
            // 
            this.flpStreamDelay.Location = new System.Drawing.Point(77, 384);
            this.flpStreamDelay.Margin = new System.Windows.Forms.Padding(5);
            this.flpStreamDelay.Size = new System.Drawing.Size(525, 23);
            // 
            // grpNetworkConnection
            // 
            this.grpNetworkConnection.Location = new System.Drawing.Point(83, 250);
            this.grpNetworkConnection.Margin = new System.Windows.Forms.Padding(5);
            this.grpNetworkConnection.Padding = new System.Windows.Forms.Padding(5);
            // 
            // cboAdapter
            // 
            this.cboAdapter.Margin = new System.Windows.Forms.Padding(2);
            // 
            // btnDeleteChannel
            // 
            this.btnDeleteChannel.Location = new System.Drawing.Point(80, 450);
            this.btnDeleteChannel.Margin = new System.Windows.Forms.Padding(2);
            this.btnDeleteChannel.TabIndex = 9;
            // 
            // flpMultitrack
            // 
            this.flpMultitrack.Location = new System.Drawing.Point(100, 361);
            // 
            // cboCategory
            // 
            this.cboCategory.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboCategory.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboCategory.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboCategory.FormattingEnabled = true;
            this.cboCategory.ItemHeight = 13;
            this.cboCategory.Location = new System.Drawing.Point(71, 111);
            this.cboCategory.Name = "cboCategory";
            this.cboCategory.Size = new System.Drawing.Size(444, 21);
            this.cboCategory.TabIndex = 10;
            this.cboCategory.Visible = false;
            // 
            // cboPrivacy
            // 
            this.cboPrivacy.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboPrivacy.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboPrivacy.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboPrivacy.FormattingEnabled = true;
            this.cboPrivacy.ItemHeight = 13;
            this.cboPrivacy.Location = new System.Drawing.Point(71, 135);
            this.cboPrivacy.Name = "cboPrivacy";
            this.cboPrivacy.Size = new System.Drawing.Size(444, 21);
            this.cboPrivacy.TabIndex = 12;
            this.cboPrivacy.Visible = false;
            // 
            // lblNote
            // 
            this.lblNote.AutoSize = true;
            this.lblNote.Location = new System.Drawing.Point(5, 291);
            this.lblNote.Name = "lblNote";
            this.lblNote.Size = new System.Drawing.Size(398, 13);
            this.lblNote.TabIndex = 0;
            this.lblNote.Text = "Note: Some encoding settings may be disabled for compatibility with YouTube Live.";
            // 
            // pbExtra
            // 
            this.pbExtra.Image = global::YouTubeLive.Properties.Resources.icon_questionmark;
            this.pbExtra.Location = new System.Drawing.Point(93, 0);
            this.pbExtra.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.pbExtra.Name = "pbExtra";
            this.pbExtra.Size = new System.Drawing.Size(12, 12);
            this.pbExtra.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbExtra.TabIndex = 49;
            this.pbExtra.TabStop = false;
            this.pbExtra.Click += new System.EventHandler(this.pbExtra_MouseEnter);
            this.pbExtra.MouseEnter += new System.EventHandler(this.pbExtra_MouseEnter);
            this.pbExtra.MouseLeave += new System.EventHandler(this.pbExtra_MouseLeave);
            this.pbExtra.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pbExtra_MouseMove);
            // 
            // numMaxBitrate3
            // 
            this.numMaxBitrate3.Location = new System.Drawing.Point(304, 19);
            this.numMaxBitrate3.Minimum2 = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.numMaxBitrate3.Name = "numMaxBitrate3";
            this.numMaxBitrate3.Size = new System.Drawing.Size(72, 20);
            this.numMaxBitrate3.TabIndex = 48;
            this.numMaxBitrate3.ValueChanged += new System.EventHandler(this.numMaxBitrate3_ValueChanged);
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.AutoSize = true;
            this.flowLayoutPanel1.Controls.Add(this.lblVideoEncoding);
            this.flowLayoutPanel1.Controls.Add(this.pbExtra);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(3, 0);
            this.flowLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(133, 18);
            this.flowLayoutPanel1.TabIndex = 50;
            this.flowLayoutPanel1.Controls.SetChildIndex(this.pbExtra, 0);
            this.flowLayoutPanel1.Controls.SetChildIndex(this.lblVideoEncoding, 0);
            // 
            // lnkUsername
            // 
            this.lnkUsername.ActiveLinkColor = System.Drawing.Color.SteelBlue;
            this.lnkUsername.BackColor = System.Drawing.Color.White;
            this.lnkUsername.DisabledLinkColor = System.Drawing.Color.CornflowerBlue;
            this.lnkUsername.ForeColor = System.Drawing.Color.Black;
            this.lnkUsername.LinkColor = System.Drawing.Color.SteelBlue;
            this.lnkUsername.Location = new System.Drawing.Point(107, 44);
            this.lnkUsername.Name = "lnkUsername";
            this.lnkUsername.Padding = new System.Windows.Forms.Padding(2, 4, 0, 0);
            this.lnkUsername.RawText = null;
            this.lnkUsername.Size = new System.Drawing.Size(408, 21);
            this.lnkUsername.TabIndex = 3;
            this.lnkUsername.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lnkUsername.VisitedLinkColor = System.Drawing.Color.LightSteelBlue;
            // 
            // flpCredentialTypes
            // 
            this.flpCredentialTypes.BackColor = System.Drawing.Color.Transparent;
            this.flpCredentialTypes.Controls.Add(this.rbAuthToken);
            this.flpCredentialTypes.Controls.Add(this.rbAuthStreamKey);
            this.flpCredentialTypes.Controls.Add(this.pbAuthHelp);
            this.flpCredentialTypes.Location = new System.Drawing.Point(107, 19);
            this.flpCredentialTypes.Name = "flpCredentialTypes";
            this.flpCredentialTypes.Size = new System.Drawing.Size(408, 24);
            this.flpCredentialTypes.TabIndex = 1;
            // 
            // rbAuthToken
            // 
            this.rbAuthToken.AutoSize = true;
            this.rbAuthToken.Location = new System.Drawing.Point(2, 2);
            this.rbAuthToken.Margin = new System.Windows.Forms.Padding(2, 2, 3, 3);
            this.rbAuthToken.Name = "rbAuthToken";
            this.rbAuthToken.Size = new System.Drawing.Size(119, 17);
            this.rbAuthToken.TabIndex = 1;
            this.rbAuthToken.Text = "Web Authentication";
            this.rbAuthToken.UseVisualStyleBackColor = true;
            this.rbAuthToken.CheckedChanged += new System.EventHandler(this.rbAuthStreamKey_CheckedChanged);
            // 
            // rbAuthStreamKey
            // 
            this.rbAuthStreamKey.AutoSize = true;
            this.rbAuthStreamKey.Location = new System.Drawing.Point(129, 2);
            this.rbAuthStreamKey.Margin = new System.Windows.Forms.Padding(5, 2, 3, 3);
            this.rbAuthStreamKey.Name = "rbAuthStreamKey";
            this.rbAuthStreamKey.Size = new System.Drawing.Size(79, 17);
            this.rbAuthStreamKey.TabIndex = 2;
            this.rbAuthStreamKey.TabStop = true;
            this.rbAuthStreamKey.Text = "Stream Key";
            this.rbAuthStreamKey.UseVisualStyleBackColor = true;
            this.rbAuthStreamKey.CheckedChanged += new System.EventHandler(this.rbAuthStreamKey_CheckedChanged);
            // 
            // pbAuthHelp
            // 
            this.pbAuthHelp.Image = global::YouTubeLive.Properties.Resources.icon_questionmark;
            this.pbAuthHelp.Location = new System.Drawing.Point(214, 0);
            this.pbAuthHelp.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.pbAuthHelp.Name = "pbAuthHelp";
            this.pbAuthHelp.Size = new System.Drawing.Size(12, 12);
            this.pbAuthHelp.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbAuthHelp.TabIndex = 56;
            this.pbAuthHelp.TabStop = false;
            this.pbAuthHelp.Click += new System.EventHandler(this.pbAuthHelp_Click);
            // 
            // lblCredentialType
            // 
            this.lblCredentialType.BackColor = System.Drawing.Color.Black;
            this.lblCredentialType.ForeColor = System.Drawing.Color.White;
            this.lblCredentialType.Location = new System.Drawing.Point(5, 19);
            this.lblCredentialType.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblCredentialType.Name = "lblCredentialType";
            this.lblCredentialType.Size = new System.Drawing.Size(102, 21);
            this.lblCredentialType.TabIndex = 0;
            this.lblCredentialType.Text = "Credentials:";
            this.lblCredentialType.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlStreamKeyAuth
            // 
            this.pnlStreamKeyAuth.Controls.Add(this.txtLink1);
            this.pnlStreamKeyAuth.Controls.Add(this.lblLink1);
            this.pnlStreamKeyAuth.Controls.Add(this.pbVerticalStreamKeyHelp);
            this.pnlStreamKeyAuth.Controls.Add(this.txtStreamKey1);
            this.pnlStreamKeyAuth.Controls.Add(this.lblStreamKey1);
            this.pnlStreamKeyAuth.Controls.Add(this.txtRtmpUrl1);
            this.pnlStreamKeyAuth.Controls.Add(this.lblRtmpUrl1);
            this.pnlStreamKeyAuth.Controls.Add(this.txtName1);
            this.pnlStreamKeyAuth.Controls.Add(this.lblName1);
            this.pnlStreamKeyAuth.Controls.Add(this.txtStreamKey2);
            this.pnlStreamKeyAuth.Controls.Add(this.lblStreamKey2);
            this.pnlStreamKeyAuth.Controls.Add(this.btnBwTest);
            this.pnlStreamKeyAuth.Location = new System.Drawing.Point(88, 60);
            this.pnlStreamKeyAuth.Name = "pnlStreamKeyAuth";
            this.pnlStreamKeyAuth.Size = new System.Drawing.Size(514, 126);
            this.pnlStreamKeyAuth.TabIndex = 1;
            // 
            // txtLink1
            // 
            this.txtLink1.BackColor = System.Drawing.SystemColors.Window;
            this.txtLink1.Location = new System.Drawing.Point(102, 100);
            this.txtLink1.Name = "txtLink1";
            this.txtLink1.PasswordChar = '\0';
            this.txtLink1.ReadOnly = false;
            this.txtLink1.Size = new System.Drawing.Size(408, 21);
            this.txtLink1.TabIndex = 10;
            // 
            // lblLink1
            // 
            this.lblLink1.BackColor = System.Drawing.Color.Black;
            this.lblLink1.ForeColor = System.Drawing.Color.White;
            this.lblLink1.Location = new System.Drawing.Point(0, 100);
            this.lblLink1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblLink1.Name = "lblLink1";
            this.lblLink1.Size = new System.Drawing.Size(102, 21);
            this.lblLink1.TabIndex = 9;
            this.lblLink1.Text = "Share Link:";
            this.lblLink1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pbVerticalStreamKeyHelp
            // 
            this.pbVerticalStreamKeyHelp.Image = global::YouTubeLive.Properties.Resources.icon_questionmark;
            this.pbVerticalStreamKeyHelp.Location = new System.Drawing.Point(421, 75);
            this.pbVerticalStreamKeyHelp.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.pbVerticalStreamKeyHelp.Name = "pbVerticalStreamKeyHelp";
            this.pbVerticalStreamKeyHelp.Size = new System.Drawing.Size(12, 12);
            this.pbVerticalStreamKeyHelp.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pbVerticalStreamKeyHelp.TabIndex = 57;
            this.pbVerticalStreamKeyHelp.TabStop = false;
            this.pbVerticalStreamKeyHelp.Click += new System.EventHandler(this.pbVerticalStreamKeyHelp_Click);
            // 
            // txtStreamKey1
            // 
            this.txtStreamKey1.BackColor = System.Drawing.SystemColors.Window;
            this.txtStreamKey1.Location = new System.Drawing.Point(102, 50);
            this.txtStreamKey1.Name = "txtStreamKey1";
            this.txtStreamKey1.PasswordChar = '*';
            this.txtStreamKey1.ReadOnly = false;
            this.txtStreamKey1.Size = new System.Drawing.Size(316, 21);
            this.txtStreamKey1.TabIndex = 5;
            this.txtStreamKey1.Enter += new System.EventHandler(this.txtStreamName_Enter);
            this.txtStreamKey1.Leave += new System.EventHandler(this.txtStreamName_Leave);
            // 
            // lblStreamKey1
            // 
            this.lblStreamKey1.BackColor = System.Drawing.Color.Black;
            this.lblStreamKey1.ForeColor = System.Drawing.Color.White;
            this.lblStreamKey1.Location = new System.Drawing.Point(0, 50);
            this.lblStreamKey1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblStreamKey1.Name = "lblStreamKey1";
            this.lblStreamKey1.Size = new System.Drawing.Size(102, 21);
            this.lblStreamKey1.TabIndex = 4;
            this.lblStreamKey1.Text = "Stream Key:";
            this.lblStreamKey1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtRtmpUrl1
            // 
            this.txtRtmpUrl1.BackColor = System.Drawing.SystemColors.Window;
            this.txtRtmpUrl1.Location = new System.Drawing.Point(102, 25);
            this.txtRtmpUrl1.Name = "txtRtmpUrl1";
            this.txtRtmpUrl1.PasswordChar = '\0';
            this.txtRtmpUrl1.ReadOnly = false;
            this.txtRtmpUrl1.Size = new System.Drawing.Size(408, 21);
            this.txtRtmpUrl1.TabIndex = 3;
            // 
            // lblRtmpUrl1
            // 
            this.lblRtmpUrl1.BackColor = System.Drawing.Color.Black;
            this.lblRtmpUrl1.ForeColor = System.Drawing.Color.White;
            this.lblRtmpUrl1.Location = new System.Drawing.Point(0, 25);
            this.lblRtmpUrl1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblRtmpUrl1.Name = "lblRtmpUrl1";
            this.lblRtmpUrl1.Size = new System.Drawing.Size(102, 21);
            this.lblRtmpUrl1.TabIndex = 2;
            this.lblRtmpUrl1.Text = "RTMP URL:";
            this.lblRtmpUrl1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtName1
            // 
            this.txtName1.BackColor = System.Drawing.SystemColors.Window;
            this.txtName1.Location = new System.Drawing.Point(102, 0);
            this.txtName1.Name = "txtName1";
            this.txtName1.PasswordChar = '\0';
            this.txtName1.ReadOnly = false;
            this.txtName1.Size = new System.Drawing.Size(408, 21);
            this.txtName1.TabIndex = 1;
            // 
            // lblName1
            // 
            this.lblName1.BackColor = System.Drawing.Color.Black;
            this.lblName1.ForeColor = System.Drawing.Color.White;
            this.lblName1.Location = new System.Drawing.Point(0, 0);
            this.lblName1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblName1.Name = "lblName1";
            this.lblName1.Size = new System.Drawing.Size(102, 21);
            this.lblName1.TabIndex = 0;
            this.lblName1.Text = "Name:";
            this.lblName1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // txtStreamKey2
            // 
            this.txtStreamKey2.BackColor = System.Drawing.SystemColors.Window;
            this.txtStreamKey2.Location = new System.Drawing.Point(102, 75);
            this.txtStreamKey2.Name = "txtStreamKey2";
            this.txtStreamKey2.PasswordChar = '*';
            this.txtStreamKey2.ReadOnly = false;
            this.txtStreamKey2.Size = new System.Drawing.Size(316, 21);
            this.txtStreamKey2.TabIndex = 8;
            this.txtStreamKey2.Enter += new System.EventHandler(this.txtStreamName_Enter);
            this.txtStreamKey2.Leave += new System.EventHandler(this.txtStreamName_Leave);
            // 
            // lblStreamKey2
            // 
            this.lblStreamKey2.BackColor = System.Drawing.Color.Black;
            this.lblStreamKey2.ForeColor = System.Drawing.Color.White;
            this.lblStreamKey2.Location = new System.Drawing.Point(0, 75);
            this.lblStreamKey2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblStreamKey2.Name = "lblStreamKey2";
            this.lblStreamKey2.Size = new System.Drawing.Size(102, 21);
            this.lblStreamKey2.TabIndex = 7;
            this.lblStreamKey2.Text = "Vertical Stream Key:";
            this.lblStreamKey2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnBwTest
            // 
            this.btnBwTest.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.btnBwTest.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnBwTest.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnBwTest.ForeColor = System.Drawing.Color.White;
            this.btnBwTest.Location = new System.Drawing.Point(421, 49);
            this.btnBwTest.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.btnBwTest.Name = "btnBwTest";
            this.btnBwTest.Size = new System.Drawing.Size(90, 23);
            this.btnBwTest.TabIndex = 6;
            this.btnBwTest.Text = "Test bandwidth";
            this.btnBwTest.UseVisualStyleBackColor = false;
            // 
            // btnSetStreamInfo
            // 
            this.btnSetStreamInfo.AutoSize = true;
            this.btnSetStreamInfo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.btnSetStreamInfo.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnSetStreamInfo.ForeColor = System.Drawing.Color.White;
            this.btnSetStreamInfo.Location = new System.Drawing.Point(107, 68);
            this.btnSetStreamInfo.Margin = new System.Windows.Forms.Padding(0, 0, 3, 3);
            this.btnSetStreamInfo.Name = "btnSetStreamInfo";
            this.btnSetStreamInfo.Size = new System.Drawing.Size(87, 23);
            this.btnSetStreamInfo.TabIndex = 4;
            this.btnSetStreamInfo.Text = "Set stream info";
            this.btnSetStreamInfo.UseVisualStyleBackColor = false;
            this.btnSetStreamInfo.SizeChanged += new System.EventHandler(this.btnSetStreamInfo_SizeChanged);
            this.btnSetStreamInfo.Click += new System.EventHandler(this.btnSetStreamInfo_Click);
            // 
            // frmYouTubeLive
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(621, 483);
            this.Controls.Add(this.pnlStreamKeyAuth);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(0, 0);
            this.Margin = new System.Windows.Forms.Padding(5);
            this.Name = "frmYouTubeLive";
            this.RequiresLogin = true;
            this.SelectFlashUserAgent = false;
            this.SignUpLinkText = "Click here to find out more about YouTube Live.";
            this.SignUpLinkUrl = "https://help.example/live-info";
            this.Text = "YouTube Live Properties";
            this.Controls.SetChildIndex(this.pnlStreamKeyAuth, 0);
            this.Controls.SetChildIndex(this.grpChannelCustom, 0);
            this.Controls.SetChildIndex(this.flpMultitrack, 0);
            this.Controls.SetChildIndex(this.btnDeleteChannel, 0);
            this.Controls.SetChildIndex(this.pnlMainBorder, 0);
            this.Controls.SetChildIndex(this.lblVersion, 0);
            this.Controls.SetChildIndex(this.flpStreamDelay, 0);
            this.Controls.SetChildIndex(this.grpNetworkConnection, 0);
            this.Controls.SetChildIndex(this.pictureBox1, 0);
            this.Controls.SetChildIndex(this.btnOK, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.chkRecordStream, 0);
            this.Controls.SetChildIndex(this.grpAudioEncoding, 0);
            this.Controls.SetChildIndex(this.lnkSignUpHere, 0);
            this.Controls.SetChildIndex(this.grpVideoEncoding, 0);
            this.Controls.SetChildIndex(this.grpChannel, 0);
            this.grpChannelCustom.ResumeLayout(false);
            this.grpChannel.ResumeLayout(false);
            this.grpChannel.PerformLayout();
            this.grpVideoEncoding.ResumeLayout(false);
            this.grpVideoEncoding.PerformLayout();
            this.grpAudioEncoding.ResumeLayout(false);
            this.grpAudioEncoding.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.pnlBwTest.ResumeLayout(false);
            this.pnlBwTest.PerformLayout();
            this.pnlMainBorder.ResumeLayout(false);
            this.pnlMainBorder.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate)).EndInit();
            this.pnlNConfigure.ResumeLayout(false);
            this.pnlNExtra.ResumeLayout(false);
            this.pnlNExtra.PerformLayout();
            this.pnlNBuffer.ResumeLayout(false);
            this.pnlNBuffer.PerformLayout();
            this.pnlNResolution.ResumeLayout(false);
            this.pnlNResolution.PerformLayout();
            this.pnlNPreset.ResumeLayout(false);
            this.pnlNPreset.PerformLayout();
            this.pnlNMaxKeyint.ResumeLayout(false);
            this.pnlNMaxKeyint.PerformLayout();
            this.pnlNQuality.ResumeLayout(false);
            this.pnlNQuality.PerformLayout();
            this.pnlStrictCBR.ResumeLayout(false);
            this.pnlStrictCBR.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate2)).EndInit();
            this.flpStreamDelay.ResumeLayout(false);
            this.flpStreamDelay.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).EndInit();
            this.pnlNFPS.ResumeLayout(false);
            this.pnlNFPS.PerformLayout();
            this.grpNetworkConnection.ResumeLayout(false);
            this.grpNetworkConnection.PerformLayout();
            this.flpMultitrack.ResumeLayout(false);
            this.flpMultitrack.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbExtra)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMaxBitrate3)).EndInit();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.flpCredentialTypes.ResumeLayout(false);
            this.flpCredentialTypes.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbAuthHelp)).EndInit();
            this.pnlStreamKeyAuth.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbVerticalStreamKeyHelp)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion                
    }
}
