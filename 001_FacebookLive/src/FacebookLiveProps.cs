/*
 * Implements the properties dialog for a Facebook Live channel on top of ChannelPropsForm1. It
 * offers two credential paths. Web authorization through FacebookLiveAuth fills the "post on" and
 * "post as" combo boxes from the user's pages, groups and events. A raw stream key is typed into
 * txtStreamName. OnBeforeValidate, OnBeforeSave and Save branch on the selected radio button to
 * handle each path. An embedded browser wizard (cefWizard) mirrors the same settings:
 * setWizardConfig serializes form state to it as JSON, and cefWizard_ProcessJSCall copies values
 * back into WizardConfig and then onto the controls. doTestsInWizard runs bandwidth and CPU tests
 * and turns the results into a recommended bitrate, a row of ResList_Adjusted and an encoder,
 * which are stored as profile data.
 */
using FacebookLive.ApiBase;
using BriviRa.StreamingSdk;
using BriviRa.Quamelix.AddinFramework;
using BriviRa.Quamelix.AddinFramework.Classes;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using QuameLix.ControlLibrary;
using QuameLix.Localization;
using Utils = QuameLix.ControlLibrary.Utils;
using Utility = FacebookLive.ApiBase.Utility;

namespace FacebookLive
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public partial class FacebookLiveProps : ChannelPropsForm1
    {
        /// <summary>
        /// Registered service name; the constructor copies it into _serviceName.
        /// </summary>
        public static String ServiceName = "FacebookLive";
        /// <summary>
        /// Display name used as the prefix of ChannelNameOverride, inside the "click to authorize"
        /// link text and by SetChannelDisplayName.
        /// </summary>
        public static String MenuName = "Facebook Live";
        public static Bitmap ServiceIcon = Properties.Resources.fblive_16;
        /// <summary>
        /// Created in the constructor and also assigned to StreamAuth. Authorization checks,
        /// post-as list building, live video creation and saving of user data all go through this
        /// object.
        /// </summary>
        internal FacebookLiveAuth oauth;
        /// <summary>
        /// Backing field for DefaultIngestLabel; null means the localized text has not been fetched
        /// yet.
        /// </summary>
        internal String defaultIngestLabel;
        /// <summary>
        /// Cache for SocialInfo. It stays null while the host property is empty, so the getter
        /// retries on each read until data appears.
        /// </summary>
        private SocialInfo socialInfo;

        /// <summary>
        /// A new Guid is built on each read, but from a constant string, so the value never
        /// changes.
        /// </summary>
        public override Guid _serviceId { get { return new Guid("A785DACE-89C1-44E0-80B4-0880C0E55E9A"); } }

        /// <summary>
        /// Profile-data keys used by View, LastTestResult/saveTestResult and UseStreamKeyAuth.
        /// </summary>
        private static class ProfileDataNames
        {
            internal const String ViewMode = "viewMode";
            internal const String LastTestResult = "lastTestResult";
            internal const String UseStreamKeyAuth = "useStreamKeyAuth";
        }

        /// <summary>
        /// Maps each post target to the permission scopes it needs. FillPostOnList indexes this map
        /// for every value of PostOnEnum, so a new enum member needs an entry here or a
        /// KeyNotFoundException follows. UNKNONWN maps to null, which DoAuthForScopes treats as "no
        /// extra scopes".
        /// </summary>
        Dictionary<PostOnEnum, List<String>> postOnPermissions = new Dictionary<PostOnEnum, List<String>>
        {
            { PostOnEnum.EVENT, Api.EventScopeList },
            { PostOnEnum.GROUP_WALL, Api.GroupScopeList },
            { PostOnEnum.PAGE_WALL, Api.PageScopeList },
            { PostOnEnum.USER_WALL, Api.UserScopeList },
            { PostOnEnum.UNKNONWN, null },
        };

        /// <summary>
        /// True here. kbitAudioRate therefore divides values above 1000 by 1000, and getKbitAudio
        /// divides its input by 1000.
        /// </summary>
        protected override Boolean UseKbitAudioRate { get { return true; } }

        internal String AutoIngestLabel { get { return String.Empty; } }

        internal String DefaultIngestLabel
        {
            get
            {
                // The null-coalescing assignment caches the first localized lookup. Setting the
                // property to null makes the next read fetch the localized text again.
                return defaultIngestLabel = defaultIngestLabel ?? GetLocalizedText("DefaultRTMPServer");
            }
            set
            {
                defaultIngestLabel = value;
            }
        }

        /// <summary>
        /// PasswordChar used while txtStreamName is not focused, so the stream key shows as
        /// asterisks.
        /// </summary>
        const Char maskChar = '*';
        /// <summary>
        /// A PasswordChar of (char)0 turns masking off, so the key is readable while the box has
        /// focus.
        /// </summary>
        const Char unmaskChar = (Char)0;

        /// <summary>
        /// The encoding dialog captured in OnVideoEncodingConfigBeforeShowDialog. OnAfterInitFields
        /// needs it to reach the dialog's buffer fields.
        /// </summary>
        QuameLix.ControlLibrary.VideoEncodingConfig custVec;
        /// <summary>
        /// Created once by CreateStreamMonitor and reused for every later call.
        /// </summary>
        internal FacebookLiveStreamMonitor monitor;
        /// <summary>
        /// Resolution help tip. SetBalloonTip creates it, the pbExtra mouse handlers show and hide
        /// it, and OnFormClosing unhooks and closes it.
        /// </summary>
        private fBalloontip balloonTip;
        /// <summary>
        /// Set by SetBalloonTip from the explicit or mixer resolution. ChannelIsValid2 uses
        /// mixerWidth/mixerHeight when no explicit resolution was chosen.
        /// </summary>
        private int mixerWidth;
        private int mixerHeight;
        /// <summary>
        /// Last resolution JSON pushed to the balloon tip. While it is null or empty, SetBalloonTip
        /// takes its creation branch instead of just updating the selection.
        /// </summary>
        string CurResJsonFlag = String.Empty;
        /// <summary>
        /// Last frame rate pushed to the balloon tip; SetBalloonTip only resends the rate when it
        /// differs from this.
        /// </summary>
        decimal CurFpsJsonFlag;
        /// <summary>
        /// Table of encoding presets, all bitrates in kbit/s. Columns: [0] is the key into
        /// ResListByFps (721 and 1081 mark the 60 fps variants of 720 and 1080), [1] width, [2]
        /// height. [3] is the bitrate getRecommendedBitrate caps to and MaxVideoBitrateRecommended
        /// maximizes. [4] is the maximum used by WizardConfig.max_bitrate. [5] is the lower
        /// threshold in getRecommendedBitrate. Rows ascend, and row indexes are stored as
        /// resfpsindex, so reordering rows changes saved results.
        /// </summary>
        internal static List<List<int>> ResList = new List<List<int>>
            {
                new List<int>() /*240p*/      { 240,  426,  240,  400,  700, 300},
                new List<int>() /*360p*/      { 360,  640,  360,  750, 1000, 400},
                new List<int>() /*480p*/      { 480,  854,  480, 1000, 2000, 500},
                new List<int>() /*720p 30fps*/{ 720, 1280,  720, 2500, 4000, 1500},
                new List<int>() /*720p 60fps*/{ 721, 1280,  720, 2500, 4000, 1500},
                new List<int>() /*1080p 30fps*/{1080, 1920, 1080, 4500, 6000, 3000},
                new List<int>() /*1080p 60fps*/{1081, 1920, 1080, 4500, 6000, 3000},
            };

        /// <summary>
        /// Per-form copy of ResList with 60 fps and audio adjustments, built on first read of
        /// ResList_Adjusted.
        /// </summary>
        private List<List<int>> resList_Adjusted;
        /// <summary>
        /// Frame rate for each value of ResList column 0. getFormat, getFormatList and
        /// SetRecommendedValues look rows up here, so every column-0 value needs a key.
        /// </summary>
        internal static Dictionary<int, decimal> ResListByFps = new Dictionary<int, decimal>
            {
                { 240, 30},
                { 360, 30},
                { 480, 30},
                { 720, 30},
                { 721, 60},
                { 1080, 30},
                { 1081, 60},
            };

        /// <summary>
        /// Constant true. It adds 60 to SupportedFps and makes ResList_Adjusted scale rows 4 and 6.
        /// </summary>
        internal static Boolean Allow60FpsForFacebookLive { get { return true; } }
        private static List<Decimal> supportedFps;
        internal static List<Decimal> SupportedFps
        {
            get
            {
                if (supportedFps == null)
                {
                    // Built once: 30, plus 60 when 60 fps is allowed. closestFps picks the nearest
                    // entry from this list.
                    supportedFps = new List<decimal> { 30 };
                    if (Allow60FpsForFacebookLive)
                    {
                        supportedFps.Add(60);
                    }
                }
                return supportedFps;
            }
        }
        static Decimal? fpsFactor;
        /// <summary>
        /// Extra bitrate share for 60 fps rows, read once from configuration (default 0.5). The
        /// formula x / 30 * 30 * factor + x reduces to x * (1 + factor); for example 2500 becomes
        /// 3750 with the default.
        /// </summary>
        public static Decimal FpsFactor
        {
            get
            {
                if (!fpsFactor.HasValue)
                {
                    fpsFactor = StaticClass.CheckConfig<decimal>("FACEBOOKFPSFACTOR", "FACEBOOKfpsfactor", 0.5m);
                }
                return fpsFactor.Value;
            }
        }

        Decimal? _mixerFps;
        private Decimal mixerFps
        {
            get
            {
                if (!_mixerFps.HasValue)
                {
                    Decimal fps;
                    // Parses the host's frame rate with invariant culture. A parse failure leaves
                    // fps at 0, which closestFps then maps to 30.
                    Decimal.TryParse(framerateMixer, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out fps);
                    _mixerFps = fps;
                }
                return _mixerFps.Value;
            }
        }

        Decimal? _closestFps;
        private Decimal closestFps
        {
            get
            {
                if (!_closestFps.HasValue)
                {
                    // Keeps the supported rate nearest the mixer rate. The strict < hands ties to
                    // the later element: a mixer rate of 45 is 15 away from both, so 60 wins. A
                    // rate of 29.97 resolves to 30.
                    _closestFps = SupportedFps.Aggregate((n1, n2) => Math.Abs(n1 - mixerFps) < Math.Abs(n2 - mixerFps) ? n1 : n2);
                }
                return _closestFps.Value;
            }
        }

        /// <summary>
        /// Hides the resolution tip when the pointer leaves the help icon. The early return keeps
        /// the tip up while Cursor.Position lies inside the rectangle tested here, and a missing or
        /// disposed tip is skipped.
        /// </summary>
        private void pbExtra_MouseLeave(Object sender, EventArgs e)
        {
            if (RectangleToScreen(pbExtra.DisplayRectangle).Contains(Cursor.Position))
            {
                return;
            }

            if (null != balloonTip && !balloonTip.IsDisposed)
            {
                balloonTip.Hide();
            }
        }

        /// <summary>
        /// Reusing the enter handler on every move makes the tip follow the cursor.
        /// </summary>
        private void pbExtra_MouseMove(Object sender, MouseEventArgs e)
        {
            pbExtra_MouseEnter(sender, e);
        }

        /// <summary>
        /// Positions the tip above and to the left of the cursor, then shows it if hidden and
        /// raises it to the front.
        /// </summary>
        private void pbExtra_MouseEnter(Object sender, EventArgs e)
        {
            var popupLocation = Cursor.Position;
            //location of popup window with offset 5(hardcoded)
            popupLocation.Offset((int)(-5 * Utils.DpiScaleX), (-balloonTip.Height - (int)(Utils.DpiScaleY * 5)));

            if (null != balloonTip && !balloonTip.IsDisposed)
            {
                balloonTip.Location = popupLocation;
                if (!balloonTip.Visible)
                {

                    balloonTip.Show();
                }
                balloonTip.BringToFront();
            }
        }

        /// <summary>
        /// Upper bound in kbit/s for video plus audio. SetVideoBitrateLimits subtracts the rounded
        /// audio rate from it to get maximumMaxrate.
        /// </summary>
        const Int32 MaxBitrate = 36000;
        public const String AacKey = "AAC";
        /// <summary>
        /// RTMP config key on the channel holding the id of the temporary live video created for a
        /// bandwidth test.
        /// </summary>
        private const String BandwidthTestVideoIdKey = "bwtVideoId";
        /// <summary>
        /// Re-entrancy guard shared by btnSetStreamInfo_Click and
        /// btnManageScheduledLiveVideos_Click, so only one pre-broadcast dialog opens at a time.
        /// </summary>
        Boolean isDialogEntered = false;

        /// <summary>
        /// Nullable caches for the configuration flags read by ShowVideoGameTag, HidePostOnGroup
        /// and HidePostOnEvent; null means not yet read.
        /// </summary>
        static Boolean? showVideoGameTag;
        static Boolean? hidePostOnGroup;
        static Boolean? hidePostOnEvent;
        /// <summary>
        /// Cached maximum of column 3 of ResList_Adjusted.
        /// </summary>
        Nullable<Int32> maxVideoBitrateRecommended;
        /// <summary>
        /// True while doTestsInWizard runs; OnFormClosing cancels any close attempt during that
        /// time. It is volatile because progress callbacks run on pool threads.
        /// </summary>
        volatile Boolean isTesting;
        /// <summary>
        /// Guards cfg while setWizardConfig fills it. setWizardConfig runs on the UI thread and
        /// also from ThreadPool items queued in doTestsInWizard.
        /// </summary>
        private readonly object cfgLock = new object();
        private WizardConfig cfg;
        private JavaScriptSerializer jsonSerializer;
        /// <summary>
        /// Set while a get-config, start-streaming or save call from the wizard is being handled;
        /// duplicate calls arriving meanwhile are dropped.
        /// </summary>
        private volatile bool isHandlingJsButtonClick;
        /// <summary>
        /// Set in SetChannelToUi for a new or pre-installed channel without saved authorization. A
        /// later wizard login then applies the stored test results through SetRecommendedValues.
        /// </summary>
        private Boolean setRecommendedValuesOnLogin = false;

        private ViewMode? viewMode;
        /// <summary>
        /// Stored as an Int32 in profile data: Advanced is 0, Wizard is 1. A missing value
        /// therefore reads as Advanced.
        /// </summary>
        private enum ViewMode : int { Advanced = 0, Wizard }

        /// <summary>
        /// Current post target. GeneratePostOptionsList, cboLiveVideoPostOn_SelectedIndexChanged
        /// and the wizard's load-more handler update it. setWizardConfig sends it to the wizard.
        /// </summary>
        private PostOnEnum postOn = PostOnEnum.UNKNONWN;
        /// <summary>
        /// Selected post-as key of the form "ownerId|targetId". setWizardConfig sends only the part
        /// after the first '|'.
        /// </summary>
        private String postAs2;

        Single? _kbitAudioRate;
        private Single kbitAudioRate
        {
            get
            {
                if (!_kbitAudioRate.HasValue)
                {
                    Single kbitAudioRate;
                    // Parsed with the current culture from the combo text; a parse failure gives
                    // 0.
                    Single.TryParse(cboAudioBitrate.Text, NumberStyles.Float, NumberFormatInfo.CurrentInfo, out kbitAudioRate);
                    // Values in bit/s are converted: "128000" becomes 128. The result is cached
                    // after the first read.
                    if (kbitAudioRate > 1000 && UseKbitAudioRate)
                    {
                        kbitAudioRate /= 1000;
                    }

                    _kbitAudioRate = kbitAudioRate;
                }
                return _kbitAudioRate.Value;
            }
        }

        Int32? _kbitAudioRateRounded;
        private Int32 kbitAudioRateRounded
        {
            get
            {
                if (!_kbitAudioRateRounded.HasValue)
                {
                    // Rounds up to the next multiple of 10: 128 gives 130, 160 stays 160. This
                    // rounded value is what gets subtracted from every video bitrate limit.
                    _kbitAudioRateRounded = ((Int32)(Math.Ceiling(kbitAudioRate / 10) * 10));
                }
                return _kbitAudioRateRounded.Value;
            }
        }

        /// <summary>
        /// Set by SetVideoBitrateLimits. They bound numMaxBitrate2 and feed ChannelIsValid2 and the
        /// wizard's min_bitrate.
        /// </summary>
        Int32 maximumMaxrate;
        Int32 minimumMaxrate;

        /// <summary>
        /// Computes the allowed video bitrate range for the current audio rate and applies it to
        /// numMaxBitrate2 and numMaxBitrate. The enforced floor goes into Minimum2, not Minimum.
        /// </summary>
        private void SetVideoBitrateLimits(String sAudioRate)
        {
            var maxVideoBitrate = ResList.Max(r => r[4]);
            var minVideoBitrate = 300;
            if (Allow60FpsForFacebookLive)
            {
                maxVideoBitrate = (int)(((decimal)maxVideoBitrate / 30 * 30 * FpsFactor) + maxVideoBitrate);
                // With the default factor of 0.5, the 300 floor becomes 450.
                minVideoBitrate = (int)(((decimal)minVideoBitrate / 30 * 30 * FpsFactor) + minVideoBitrate);
            }
            // For example, with 128 kbit/s audio rounded to 130: 36000 - 130 = 35870.
            maximumMaxrate = MaxBitrate - kbitAudioRateRounded;
            // With the same audio: 450 - 130 = 320 becomes the lowest accepted video bitrate.
            minimumMaxrate = minVideoBitrate - kbitAudioRateRounded;
            // The maximum is never lowered below the current value here, so an existing higher
            // value is kept in range.
            numMaxBitrate2.Maximum = Math.Max(numMaxBitrate2.Value, maximumMaxrate);
            if (DefaultMaxBitrate < numMaxBitrate2.Maximum)
            {
                // For hardware encoders the maximum is pulled down to DefaultMaxBitrate. Otherwise
                // DefaultMaxBitrate is raised to match the maximum.
                if (isHw)
                {
                    numMaxBitrate2.Maximum = DefaultMaxBitrate;
                }
                else
                {
                    DefaultMaxBitrate = (Int32)numMaxBitrate2.Maximum;
                }
            }
            // Minimum is reset to 0 so the clamping below cannot conflict with an old minimum; the
            // real floor is recorded in Minimum2 afterwards.
            numMaxBitrate.Minimum = numMaxBitrate2.Minimum = 0;
            if (numMaxBitrate2.Value > maximumMaxrate)
            {
                numMaxBitrate2.Value = maximumMaxrate;
            }
            else if (numMaxBitrate2.Value < minimumMaxrate)
            {
                numMaxBitrate2.Value = minimumMaxrate;
            }
            // Both bitrate controls share the same upper bound.
            numMaxBitrate.Maximum = numMaxBitrate2.Maximum;
            numMaxBitrate2.Minimum2 = minimumMaxrate;

        }

        #region Constructor related

        /// <summary>
        /// Order matters: controls must exist before anything else. Design mode stops after
        /// InitializeComponent. The auth object is created before the handlers that use it are
        /// wired.
        /// </summary>
        public FacebookLiveProps()
            : base()
        {
            InitializeComponent();
            if (DesignMode)
            {
                return;
            }
            // Index 0 puts the wizard on top of the z-order, so it covers the advanced controls
            // while visible.
            Controls.SetChildIndex(cefWizard, 0);
            _serviceName = ServiceName;

            SetPluginDefaults();

            if (!DesignMode)
            {
                // The same instance serves as the base class's StreamAuth and as the local oauth
                // field.
                StreamAuth = this.oauth = new FacebookLiveAuth(this);
            }

            // Detaches the base class's txtUsername handlers. Here txtUsername is hidden and is
            // only filled from code.
            txtUsername.Validated -= txtUsername_Validated;
            txtUsername.TextChanged -= txtUsername_TextChanged;

            // Link clicks on the username line are dispatched by link name in btnGetAuth2_Click.
            lnkUsername.LinkClicked += btnGetAuth2_Click;
            Utils.PatchButton(btnBwTest);
            btnBwTest.Click += _btnTestBwClickHandler;

            txtStreamName.Enter += new EventHandler(txtStreamName_Enter);
            txtStreamName.Leave += new EventHandler(txtStreamName_Leave);
            // Calling the leave handler directly starts the stream key box masked.
            txtStreamName_Leave(txtStreamName, EventArgs.Empty);
        }

        void txtStreamName_Leave(Object sender, EventArgs e)
        {
            txtStreamName.PasswordChar = maskChar;
        }

        void txtStreamName_Enter(Object sender, EventArgs e)
        {
            txtStreamName.PasswordChar = unmaskChar;
        }

        /// <summary>
        /// Hides the ingest selector and locks the audio codec combo, so the audio codec cannot be
        /// changed here.
        /// </summary>
        private void SetPluginDefaults()
        {
            cboIngest.Visible = false;

            DisableComboBox(cboAudioCodec);
        }

        /// <summary>
        /// Restores default drawing and removes the custom draw and drop-down handlers before
        /// disabling, so the disabled combo renders as a plain box.
        /// </summary>
        private void DisableComboBox(ComboBox comboBox)
        {
            comboBox.DrawMode = DrawMode.Normal;
            comboBox.DrawItem -= PresetComboBox_DrawItem;
            comboBox.DropDownClosed -= PresetComboBox_DropDownClosed;
            comboBox.Enabled = false;
        }

        /// <summary>
        /// Chains to the parameterless constructor, then copies the host, channel and debug flags
        /// from args. Null args leaves those members unset.
        /// </summary>
        public FacebookLiveProps(ChannelPropsArgs args)
            : this()
        {
            if (null != args)
            {
                this.isAdding = args.ShowWizardOnLoad;
                Host = args.AddinHost;
                Channel = args.Channel;
                devDebug = args.GetIntegerProperty("devDebug") == 1;
                pvDebug = args.GetIntegerProperty("pvDebug") == 1;
            }
        }

        /// <summary>
        /// Raises the channel's buffer size to MaxBitrate * MaxBitrateToBufferSizeMultiplier when
        /// it is smaller. For example, "2500k" with a multiplier of 2 gives "5000k". A value that
        /// fails to parse counts as 0.
        /// </summary>
        private void FixBufferSize(Channel channel)
        {
            Decimal m;
            Decimal.TryParse(channel.MaxBitrate.Replace("k", ""), out m);
            var bs = MaxBitrateToBufferSizeMultiplier * m;
            Decimal b;
            Decimal.TryParse(channel.BufferSize.Replace("k", ""), out b);
            if (b < bs)
            {
                channel.BufferSize = bs.ToString("0k");
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Set before base.OnLoad so combo events fired while controls are filled are ignored
            // by cboLiveVideoPostOn_SelectedIndexChanged. OnShown clears it.
            programmaticChange = true;

            base.OnLoad(e);

            var y = grpChannelCustom.Bottom;
            // Places the video encoding group six DPI-scaled pixels below the custom channel
            // group.
            grpVideoEncoding.Top = y + (Int32)(6 * Utils.DpiScaleY);

            // The server combo only ever offers the single default entry.
            cboServer.Items.Add(DefaultIngestLabel);
            cboServer.Text = DefaultIngestLabel;

            lnkGetStreamKey.RawText = GetLocalizedText("lnkGetStreamKey");

            btnBwTest.Text = GetLocalizedText("lblTestBW");
            // Measures the localized caption and resizes the label and its panel only when the
            // size differs.
            var s1 = TextRenderer.MeasureText(GetLocalizedText("lblTestBW"), lblTestBW.Font);
            if (s1 != lblTestBW.Size)
            {
                lblTestBW.Size = s1;
                pnlBwTest.Width = lblTestBW.Width;
            }

            lblVideoEncoding2.Text = GetLocalizedText("lblVideoEncoding");

            // Builds the resolution tip now that Host is available to report the mixer resolution.
            SetBalloonTip();
        }
        #endregion

        #region Channel
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // From here on, combo changes count as user actions.
            programmaticChange = false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A running test cannot be interrupted by closing. Otherwise the tip is unhooked and
            // closed, and the wizard is flagged as closing.
            if (isTesting)
            {
                e.Cancel = true;
            }
            else
            {
                if (balloonTip != null)
                {
                    balloonTip.BeforeNavigation -= balloonTip_BeforeNavigation;
                    balloonTip.Close();
                    balloonTip = null;
                }

                cefWizard.IsClosingFromJs = true;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Fills the form from Channel under a loading overlay. It picks the credential mode, loads
        /// limits and bitrate, fills the post lists, and finally chooses whether the wizard is
        /// shown.
        /// </summary>
        protected override void SetChannelToUi()
        {
            using (new LoadingPanel(this))
            {
                if (String.IsNullOrEmpty(oauth.Username))
                {
                    oauth.Username = Channel.Username;
                }

                FacebookUser user = null;
                // Without a saved stream key, the stored web token is loaded and web auth is
                // selected. Otherwise stream key mode follows the saved per-profile choice or the
                // config default.
                if (!oauth.HasSavedStreamKeyAuth(Channel))
                {
                    oauth.LoadTokenCredentials();
                    user = oauth.CurrentUser;
                    rbAuthToken.Checked = true;
                }
                else
                {
                    rbAuthStreamKey.Checked = UseStreamKeyAuth || UseStreamKeyAuthDefault;
                }

                // In the stream-key branch user stays null, so this block always clears the
                // username and token there.
                if (null == user)
                {
                    oauth.Username = Channel.Username = String.Empty;
                    oauth.AccessTokenJson = new AuthToken();
                }

                RefreshUIAuthorizedState();

                // Recommended values are applied on login only for new or pre-installed channels
                // that have no saved authorization.
                setRecommendedValuesOnLogin = (isAdding || Channel.IsPreInstalled) && !oauth.HasSavedAuthorization;

                Boolean keepOldChannelProperties = true;

                try
                {
                    // During OnLoad the port check is deferred through BeginInvoke and its result
                    // is ignored. Later it runs inline, and a false result stops loading the
                    // channel properties. The finally block still runs after that return.
                    if (programmaticChange)
                    {
                        BeginInvoke((MethodInvoker)(() =>
                            {
                                CheckPort443(true);
                            })
                        );
                    }
                    else
                    {
                        keepOldChannelProperties = CheckPort443(true);
                    }
                    if (!keepOldChannelProperties)
                    {
                        return;
                    }

                    base.SetChannelToUi();

                    // Limits must be set before the value below is clamped against them.
                    SetVideoBitrateLimits(Channel.ABitRate);

                    Decimal abitrate;
                    // For example, "2500k" parses to 2500. The value is then raised to
                    // minimumMaxrate, capped at Maximum, and raised to the larger of Minimum2 and
                    // Minimum.
                    Decimal.TryParse(Channel.MaxBitrate.Replace("k", ""), NumberStyles.Float, NumberFormatInfo.CurrentInfo, out abitrate);
                    abitrate = Math.Max(abitrate, minimumMaxrate);
                    if (abitrate > numMaxBitrate2.Maximum)
                    {
                        abitrate = numMaxBitrate2.Maximum;
                    }
                    var minBitrate = Math.Max(numMaxBitrate2.Minimum2, numMaxBitrate2.Minimum);
                    if (abitrate < minBitrate)
                    {
                        abitrate = minBitrate;
                    }
                    numMaxBitrate2.Value = abitrate;

                    // The post-on list is filled first because GeneratePostOptionsList reads and
                    // sets cboLiveVideoPostOn.SelectedValue. isEditing decides whether the saved
                    // post-as value is read.
                    FillPostOnList(cboLiveVideoPostOn);
                    FillPostAsList(cboStreamChannel, isEditing);
                }
                catch (ApiException ex)
                {
                    // An API failure drops the authorization before reporting the error.
                    oauth.Deauthorize();
                    ShowError(ex.Message);
                }
                finally
                {
                    // The codec combo is only usable when there is a choice.
                    cboCodec.Enabled = cboCodec.Items.Count > 1;


                    // Deferred until pending messages are processed. It re-applies the stream key
                    // layout and then decides on the wizard. Stream key setups and the skip flag
                    // hide it; new or pre-installed channels not created from a query open it in
                    // the loading state; otherwise the saved view mode decides.
                    BeginInvoke(new Action(() =>
                    {
                        if (rbAuthStreamKey.Checked)
                        {
                            rbAuthStreamKey_CheckedChanged(rbAuthStreamKey, EventArgs.Empty);
                        }

                        if (SkipWizardOnOpen || oauth.HasSavedStreamKeyAuth(Channel) || UseStreamKeyAuth || UseStreamKeyAuthDefault)
                        {
                            showWizard(false, null, false);
                        }
                        else if ((isAdding || Channel.IsPreInstalled) && Channel.GetRtmpConfig("IsCreatedFromQuery") != "1")
                        {
                            showWizard(true, "loading");
                        }
                        else
                        {
                            showWizard(View == ViewMode.Wizard, null, false);
                        }
                    }));
                }
            }
        }

        internal SocialInfo SocialInfo
        {
            get
            {
                if (null == socialInfo)
                {
                    // The host returns JSON. It is parsed once a non-empty value arrives.
                    var info = Host.GetProperty("socialinfo");
                    if (!String.IsNullOrEmpty(info))
                    {
                        socialInfo = BriviRa.Quamelix.AddinFramework.Utils.FromJson<SocialInfo>(info);
                    }
                }
                return socialInfo;
            }
        }

        #region Form
        /// <summary>
        /// Adds two checks to base validation: the bitrate must reach minimumMaxrate. Outside
        /// bandwidth tests, the bitrate must also reach the value GetNewMaxBitrate requires for the
        /// resolution and frame rate; the user may still confirm that case with OK.
        /// </summary>
        protected override Boolean ChannelIsValid2(Boolean isBwTesting)
        {
            var isValid = base.ChannelIsValid2(isBwTesting);
            if (isValid && numMaxBitrate2.Value < minimumMaxrate)
            {
                // The message key is chosen by the rate control mode text, so each mode in cboMode
                // needs a localized "msgMaxBitrateIsTooLow_" entry.
                frmMessageBox.Show(this, String.Format(GetLocalizedText("msgMaxBitrateIsTooLow_" + cboMode.Text), minimumMaxrate), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                numMaxBitrate2.Focus();
                isValid = false;
            }

            if (isValid && !isBwTesting)
            {
                Int32[] newMaxBitrateCheck_output1;
                // Uses the explicitly chosen resolution, or the mixer resolution from
                // SetBalloonTip when both are 0.
                var newMaxBitrateCheck = FacebookLiveAuth.GetNewMaxBitrate(_videoWidth == 0 && _videoHeight == 0 ? mixerWidth : _videoWidth, _videoWidth == 0 && _videoHeight == 0 ? mixerHeight : _videoHeight,
                    numMaxBitrate2.Value, kbitAudioRateRounded, false, true, closestFps, out newMaxBitrateCheck_output1);
                if (numMaxBitrate2.Value < newMaxBitrateCheck)
                {
                    // The output array supplies the height at index 2 and a ResListByFps key at
                    // index 0 for the message text. The user's OK keeps validation passing.
                    isValid = frmMessageBox.Show(this,
                        String.Format(GetLocalizedText(IsInAdvancedMode ? "msgBelowMinBitrate" : "msgBelowMinBitrate_EasyMode"),
                            numMaxBitrate2.Value, newMaxBitrateCheck, newMaxBitrateCheck_output1[2] + "p @ " + ResListByFps[newMaxBitrateCheck_output1[0]]),
                            this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.OK;
                    if (!isValid)
                    {
                        numMaxBitrate2.Focus();
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// Defaults the owner to this form and the title to the owner's caption. The message box is
        /// shown on the owner's thread.
        /// </summary>
        protected internal DialogResult ShowError(String message, Control owner = null, String titleText = null)
        {
            if (null == owner)
            {
                owner = this;
            }
            if (String.IsNullOrEmpty(titleText))
            {
                titleText = owner.Text;
            }
            var dr = DialogResult.None;
            Utility.InvokeIfRequired(owner, () => dr = frmMessageBox.Show(owner, message, titleText, MessageBoxButtons.OK, MessageBoxIcon.Exclamation));
            return dr;
        }

        internal void ShowErrorForResponse(Response obj, String defaultMessage)
        {
            // The text is also written to the debug view before being shown.
            var message = GetErrorForResponse(obj, defaultMessage);
            Utility.WriteToDebugView(message);
            ShowError(message);
        }

        internal static String GetErrorForResponse(Response obj, String defaultMessage)
        {
            return ResponseHelper.GetErrorMessageOrDefault(obj, defaultMessage);
        }

        #region bandwidth test related
        /// <summary>
        /// After the base test completes, deletes the temporary live video created in
        /// OnBeforeValidateWebAuth. It also clears its id and the stream name taken from it.
        /// </summary>
        protected override Boolean OnAfterTestBandwidth2()
        {
            var result = base.OnAfterTestBandwidth2();

            if (!String.IsNullOrEmpty(BandwidthTestVideoId))
            {
                oauth.DeleteLiveVideo(BandwidthTestVideoId);
                BandwidthTestVideoId = null;
                Channel.StreamName = String.Empty;
            }

            return result;
        }
        #endregion
        #endregion

        protected override Boolean OnBeforeValidate(Boolean isBwTesting)
        {
            // Base validation runs first, then the credential mode picks the specific check.
            if (!base.OnBeforeValidate())
            {
                return false;
            }

            // The hidden password box gets the same "0" placeholder DoAuth writes after login.
            this.txtPassword.Text ="0";
            if (!rbAuthToken.Checked)
            {
                return OnBeforeValidateStreamKeyAuth(isBwTesting);
            }

            return OnBeforeValidateWebAuth(isBwTesting);
        }

        /// <summary>
        /// Checks, in order: a post-on target exists, authorization is valid, a post-as value is
        /// chosen, the friends minimum is met, and permissions cover the target. For a bandwidth
        /// test it then creates a live video and copies its ingest URL into the channel.
        /// </summary>
        Boolean OnBeforeValidateWebAuth(Boolean isBwTesting)
        {
            // No post-on selection returns false without a message.
            Boolean b = cboLiveVideoPostOn.SelectedValue != null;
            if (b)
            {
                var postAs = cboStreamChannel.SelectedValue != null ? cboStreamChannel.SelectedValue.ToString() : String.Empty;
                if (!(b = oauth.CheckAuthorizationState()))
                {
                    return false;
                }

                if (String.IsNullOrEmpty(postAs))
                {
                    ShowError(GetLocalizedText("msgPostAsIsRequired"));
                    if (cboStreamChannel.Enabled)
                    {
                        cboStreamChannel.Focus();
                    }
                    return false;
                }

                PostOnEnum postOn;
                String oldPostAs2, pageId;
                var accessToken = oauth.AccessTokenJson.access_token;
                FacebookUser user = oauth.CurrentUser;
                // The second output is the page id whose token is used below. The third output
                // fills the local postOn, which shadows the field and feeds checkPermissions.
                oauth.ReadPostAsValues(postAs, out pageId, out postOn, out oldPostAs2);
                // Posting as a page uses that page's token instead of the user token.
                if (pageId != oauth.UserId)
                {
                    accessToken = user.GetTokenFromPageId(pageId);
                }

                // A minimum of 0 disables the check. Otherwise the friends count is fetched once
                // and cached on the user object.
                if (MinFriendsCountForStream > 0 && (user.friends = user.friends ?? Api.GetFriendsCount(oauth.UserId, accessToken)).total_count < MinFriendsCountForStream)
                {
                    ShowError(String.Format(GetLocalizedText("msgMinFriendsCountForStream"), MinFriendsCountForStream));
                    return false;
                }

                // The lambda captures user, so the reassignment after DoAuth makes the second
                // check use the new user's permissions.
                Func<Boolean> checkPermissions = () =>
                {
                    var result = true;
                    var permissions = user.permissions;
                    if (null == permissions)
                    {
                        result = false;
                    }
                    else if (!permissions.HasPermissions(postOnPermissions[postOn]))
                    {
                        result = false;
                    }
                    return result;
                };

                b = checkPermissions();
                if (!b)
                {
                    ShowError(GetLocalizedText("msgNoPermissionToCreateLiveVideo"));
                    // Missing permissions trigger a new login. Validation passes only if the
                    // permissions are present afterwards.
                    b = DoAuth(null);
                    lnkUsername.Focus();
                    if (b)
                    {
                        user = oauth.CurrentUser;
                        b = checkPermissions();
                        if (!b)
                        {
                            ShowError(GetLocalizedText("msgNoPermissionToCreateLiveVideo"));
                        }
                    }
                    return b;
                }

                if (isBwTesting)
                {
                    LiveVideo video = null;
                    try
                    {
                        video = Api.CreateLiveVideo(accessToken, oldPostAs2, false);
                        var s = "/rtmp/";
                        // The stream URL is split at "/rtmp/". For "<server>/rtmp/<key>", RtmpUrl
                        // becomes "<server>/rtmp/" and StreamName becomes "<key>".
                        Channel.RtmpUrl = video.stream_url.Split(new String[] { s }, StringSplitOptions.None)[0] + s;
                        // The id is stored so OnAfterTestBandwidth2 can delete the temporary
                        // video.
                        BandwidthTestVideoId = video.id;
                        Channel.StreamName = video.stream_url.Split(new String[] { s }, StringSplitOptions.None)[1];
                    }
                    catch (Exception ex)
                    {
                        ShowError(ex.Message);
                        return false;
                    }
                }
            }
            return b;
        }

        /// <summary>
        /// Validates the typed stream key and derives a display name from its visible tail. It also
        /// fills the hidden username and post-as combo so base validation and naming have values.
        /// </summary>
        Boolean OnBeforeValidateStreamKeyAuth(Boolean isBwTesting)
        {
            if (txtStreamName.Text.Length > 0)
            {
                txtStreamName.Text = txtStreamName.Text.Trim();
            }

            if (String.IsNullOrEmpty(txtStreamName.Text))
            {
                frmMessageBox.Show(this, String.Format(GetLocalizedText("StreamNameIsEmpty"), GetMenuName()), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtStreamName.Focus();
                return false;
            }

            var oldNamePart = GetUnmaskedStreamNamePart(Channel.StreamName);
            Channel.StreamName = txtStreamName.Text;

            var streamNameUnmasked2 = GetUnmaskedStreamNamePart(txtStreamName.Text);
            // Without a usable tail, a timestamp becomes the fallback name.
            if (String.IsNullOrEmpty(streamNameUnmasked2))
            {
                streamNameUnmasked2 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }

            if (txtName.Text.Length > 0)
            {
                txtName.Text = txtName.Text.Trim();
            }

            if (String.IsNullOrEmpty(txtName.Text))
            {
                txtName.Text = streamNameUnmasked2;
            }
            else
            {
                if (txtName.Text.Equals(oldNamePart) && !streamNameUnmasked2.Equals(oldNamePart))
                {
                    txtName.Text = streamNameUnmasked2;
                }
            }

            if (String.IsNullOrEmpty(txtUsername.Text.Trim()))
            {
                txtUsername.Text = txtName.Text;
            }

            if (String.IsNullOrEmpty(cboStreamChannel.Text))
            {
                // Stream key mode has no post-as data, so the combo gets a single entry with an
                // empty key and the username as its text.
                BindList(cboStreamChannel, new Dictionary<String, String> { { "", txtUsername.Text } }, null);
            }

            return true;
        }

        /// <summary>
        /// Returns the tail of the key shown as the default name. With the default length of 7, a
        /// 20-character key yields its last 7 characters. A 6-character key is not longer than 7,
        /// so its last 3 (half) are used. Null or empty input is returned unchanged.
        /// </summary>
        String GetUnmaskedStreamNamePart(String streamName)
        {
            if (String.IsNullOrEmpty(streamName))
            {
                return streamName;
            }

            var l = streamName.Length;
            var i = StreamNameUnmaskedLength >= l ? l / 2 : StreamNameUnmaskedLength;
            return streamName.Substring(l - i);
        }

        protected override void OnBeforeSave()
        {
            // Only web auth has post target data to store.
            if (rbAuthToken.Checked)
            {
                OnBeforeSaveWebAuth();
            }
        }

        /// <summary>
        /// Saves the post target as "ownerId|targetId|postOnInt" under live_video_post_as. For
        /// events it also records where the event was found: "1" for the user's events, "5" for a
        /// page's events, null otherwise. GeneratePostOptionsList reads these codes back.
        /// </summary>
        void OnBeforeSaveWebAuth()
        {
            String postAs = cboStreamChannel.SelectedValue == null ? "" : cboStreamChannel.SelectedValue.ToString();

            var selectedValue = cboLiveVideoPostOn.SelectedValue;
            if (selectedValue != null)
            {
                PostOnEnum postOn = (PostOnEnum)selectedValue;
                postAs += "|" + (Int32)postOn;
                Channel.SetRtmpConfig("live_video_post_as", postAs);

                if (postOn != PostOnEnum.EVENT)
                {
                    Channel.SetRtmpConfig("live_video_post_on_event_type", null);
                    return;
                }

                var isFound = false;
                // The event id is the second segment: "u|e|n" gives "e".
                var eventId = postAs.Split('|')[1];
                FacebookEvent fe = null;
                fe = oauth.CurrentUser == null ? null : oauth.CurrentUser.GetUserEvent(eventId);
                if (null != fe)
                {
                    Channel.SetRtmpConfig("live_video_post_on_event_type", "1");
                    isFound = true;
                }
                if (!isFound)
                {
                    fe = oauth.CurrentUser == null ? null : oauth.CurrentUser.GetPageEvent(eventId);
                    Channel.SetRtmpConfig("live_video_post_on_event_type", null == fe ? null : "5");
                }
            }
        }

        protected override void Save(Boolean isBwTesting)
        {
            if (!isBwTesting)
            {
                // On a real save in stream key mode, the username and post-as combo are rebuilt
                // from the display name before the base class saves.
                if (rbAuthStreamKey.Checked)
                {
                    txtUsername.Text = txtName.Text;
                    BindList(cboStreamChannel, new Dictionary<String, String> { { "", txtUsername.Text } }, null);
                }
            }

            base.Save(isBwTesting);
        }

        protected override void Save()
        {
            base.Save();

            if (null != Channel)
            {
                // The composed name is stored as both name and display name;
                // RefreshUIAuthorizedState later splits it on the first " - ".
                Channel.Name = Channel.DisplayName = ChannelNameOverride;
                // The authorized user id is stored under two config keys.
                Channel.SetRtmpConfig("fb-uid", oauth.UserId);
                Channel.SetRtmpConfig("social-uid", oauth.UserId);
                SetChannelDisplayName(MenuName, Channel, true);
                // Only stream key mode keeps a stream name; web auth clears it because the stream
                // URL is obtained at stream time.
                Channel.StreamName = rbAuthStreamKey.Checked ? txtStreamName.Text : "";
            }

            // The second argument records which credential mode was saved.
            oauth.SaveUserData(null, rbAuthStreamKey.Checked);
        }

        protected override String ChannelNameOverride
        {
            get
            {
                // Example: web auth with a saved login gives "Facebook Live - <post-as text>".
                // Otherwise the typed name is used. This name is also part of the UseStreamKeyAuth
                // profile key, so renaming changes which stored choice is read.
                return MenuName + " - " + (rbAuthToken.Checked && oauth.HasSavedAuthorization ? cboStreamChannel.Text : txtName.Text);
            }
        }
        #endregion

        #region Channel panel
        private void btnGetAuth2_Click(Object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Link names come from the markup built in RefreshUIAuthorizedState. Any link not
            // named "authorize" deauthorizes.
            if (e.Link.Name == "authorize")
            {
                DoAuth();
            }
            else
            {
                Deauthorize();
            }
        }

        /// <summary>
        /// Clears and saves the authorization, copies the now-empty credentials back into the
        /// hidden fields and rebuilds the UI and post-as list.
        /// </summary>
        void Deauthorize()
        {
            oauth.DeauthorizeAndSave();
            this.Channel.Username = oauth.Username;
            txtUsername.Text = oauth.Username ?? String.Empty;
            txtPassword.Text = oauth.Password ?? String.Empty;
            oauth.LoadTokenCredentials();
            RefreshUIAuthorizedState();
            FillPostAsList(cboStreamChannel);
        }

        /// <summary>
        /// Runs the login on the UI thread. On success it copies the username, reloads the token,
        /// refreshes the UI and optionally rebuilds both lists. scopes, when given, is a
        /// comma-joined permission list from DoAuthForScopes.
        /// </summary>
        Boolean DoAuth(String scopes = null, Boolean reloadPostOnList = true, Boolean reloadPostAsList = true)
        {
            var result = false;
            Utility.InvokeIfRequired(this, () => result = oauth.TryAuthorizeAndSave(scopes));

            if (result)
            {
                this.Channel.Username = oauth.Username;
                if (String.IsNullOrEmpty(oauth.Username))
                {
                    // An empty username also clears the password placeholder; otherwise "0" marks
                    // the password as present.
                    txtUsername.Text = txtPassword.Text = String.Empty;
                }
                else
                {
                    txtUsername.Text = oauth.Username;
                    txtPassword.Text = "0";
                }
                oauth.LoadTokenCredentials();

                RefreshUIAuthorizedState();

                if (reloadPostOnList)
                {
                    ReloadPostOnList();
                }

                if (reloadPostAsList)
                {
                    FillPostAsList(cboStreamChannel);
                }
            }
            return result;
        }

        /// <summary>
        /// The handler is detached during rebinding so refilling the list cannot trigger an
        /// authorization prompt or rebuild the post-as list. The previous selection is restored
        /// afterwards.
        /// </summary>
        private void ReloadPostOnList()
        {
            var selectedValue = cboLiveVideoPostOn.SelectedValue;
            cboLiveVideoPostOn.SelectedIndexChanged -= cboLiveVideoPostOn_SelectedIndexChanged;
            FillPostOnList(cboLiveVideoPostOn);
            cboLiveVideoPostOn.SelectedIndexChanged += cboLiveVideoPostOn_SelectedIndexChanged;
            if (selectedValue != null)
            {
                cboLiveVideoPostOn.SelectedValue = selectedValue;
            }
        }

        private void RefreshUIAuthorizedState()
        {
            if (oauth.HasSavedAuthorization)
            {
                rbAuthToken.Checked = true;
                txtUsername.Text = oauth.Username;
                // The link names 'authorize' and 'deauthorize' must match the names
                // btnGetAuth2_Click compares against.
                lnkUsername.RawText = String.Format("{0} - <a name='authorize'>{1}</a> | <a name='deauthorize'>{2}</a>", oauth.Username, GetLocalizedText("lblSwitchAccount", Properties.Resources.lblSwitchAccount), GetLocalizedText("lblDeauthorize", Properties.Resources.lblDeauthorize));
            }
            else
            {
                lnkUsername.RawText = String.Format("<a name='authorize'>{0}</a>", String.Format(GetLocalizedText("lblClickAuthorize", Properties.Resources.lblClickAuthorize), MenuName));

                // Without web auth, the stream key fields are filled from the channel. The display
                // name is taken from the part after the first " - ", or from the key's tail when
                // the name has no separator.
                if (oauth.HasSavedStreamKeyAuth(Channel) || UseStreamKeyAuth || UseStreamKeyAuthDefault)
                {
                    rbAuthStreamKey.Checked = true;
                    if (null != Channel.StreamName)
                    {
                        txtStreamName.Text = Channel.StreamName;
                    }
                    if (null != Channel.Name)
                    {
                        var arr = Channel.Name.Split(new String[] { " - " }, 2, StringSplitOptions.None);
                        txtName.Text = arr.Length > 1 ? arr[1] : GetUnmaskedStreamNamePart(txtStreamName.Text);
                    }
                }
            }
        }

        /// <summary>
        /// Exposes the protected port check to other classes in the assembly.
        /// </summary>
        internal Boolean CheckPort443Int(Boolean showPromptIfClosed)
        {
            return CheckPort443(showPromptIfClosed);
        }

        protected override void OnVideoEncodingConfigBeforeShowDialog(QuameLix.ControlLibrary.VideoEncodingConfig vec)
        {
            base.OnVideoEncodingConfigBeforeShowDialog(vec);
            vec.AfterInitFields = OnAfterInitFields;
            // Kept so OnAfterInitFields can reach the dialog's buffer controls.
            custVec = vec;
        }

        void OnAfterInitFields(bool reset)
        {
            // On reset, both buffer fields become max bitrate * MaxBitrateToBufferSizeMultiplier.
            if (reset)
            {
                custVec.numBuffer.Value = custVec.numBuffer2.Value = numMaxBitrate2.Value * MaxBitrateToBufferSizeMultiplier;
            }
        }
        #endregion

        /// <summary>
        /// Binds one entry per PostOnEnum value except UNKNONWN. An entry gets a "requires
        /// permission" suffix when the user has permissions that do not cover its scopes.
        /// cboLiveVideoPostOn_SelectedIndexChanged looks for that suffix to trigger a scoped login.
        /// Group and event entries are removed when configuration hides them.
        /// </summary>
        protected void FillPostOnList(ComboBox cbo)
        {
            FacebookUser user;
            var permissions = getUserPermissions(out user);

            var list = new Dictionary<PostOnEnum, String>();
            list = Enum.GetValues(typeof(PostOnEnum)).Cast<PostOnEnum>().ToDictionary(x => x, y =>
            {
                String text = null;
                if (null == user)
                {
                    text = GetLocalizedText(y.ToString());
                }
                else
                {
                    // When the user exists but permissions are null, no suffix is added.
                    if (null != permissions && !permissions.HasPermissions(postOnPermissions[y]))
                    {
                        text = GetLocalizedText(y.ToString()) + " - " + GetLocalizedText("lblRequiresPermission", Properties.Resources.lblRequiresPermission);
                    }
                    else
                    {
                        text = GetLocalizedText(y.ToString());
                    }
                }
                if (String.IsNullOrEmpty(text))
                {
                    // Falls back to the embedded resource string when localization returns
                    // nothing.
                    text = Properties.Resources.ResourceManager.GetString(y.ToString(), Properties.Resources.Culture);
                }
                return text;
            });

            list.Remove(PostOnEnum.UNKNONWN);
            if (HidePostOnGroup)
            {
                list.Remove(PostOnEnum.GROUP_WALL);
            }
            if (HidePostOnEvent)
            {
                list.Remove(PostOnEnum.EVENT);
            }


            var bs = new BindingSource { DataSource = list };

            // Clearing DataSource first forces a full rebind. Items become KeyValuePair entries
            // showing Value and returning Key as SelectedValue.
            cbo.DataSource = null;
            cbo.BeginUpdate();
            cbo.DisplayMember = "Value";
            cbo.ValueMember = "Key";
            cbo.DataSource = bs;
            cbo.EndUpdate();
        }

        FacebookPermissions getUserPermissions(out FacebookUser user)
        {
            user = oauth.CurrentUser;
            FacebookPermissions permissions = null;
            if (null != user)
            {
                permissions = user.permissions;
            }
            return permissions;
        }

        /// <summary>
        /// Rebuilds the post-as combo. With readPostAsValue the saved "live_video_post_as" is used.
        /// Otherwise a value "userId||postOn" is built from the current combo so only the target
        /// changes. Without authorization a single empty entry is bound.
        /// </summary>
        protected void FillPostAsList(ComboBox cbo, Boolean readPostAsValue = true)
        {
            var list = new Dictionary<String, String>();

            if (oauth.HasSavedAuthorization)
            {
                var channelPostAs = readPostAsValue ? Channel.GetRtmpConfig("live_video_post_as") : String.Format("{0}|{1}|{2}", oauth.UserId, "", this.cboLiveVideoPostOn.SelectedValue);
                GeneratePostOptionsList(out list, channelPostAs, out postAs2, readPostAsValue);
            }
            else
            {
                list.Add(String.Empty, String.Empty);
            }


            // postAs2 is the field, so without authorization the previous selection key is passed
            // along.
            BindList(cbo, list, postAs2);
        }

        /// <summary>
        /// Binds a key/text dictionary and selects selectedValue when given. If that leaves nothing
        /// selected and the list is not empty, the first entry is selected.
        /// </summary>
        private static void BindList(ComboBox cbo, Dictionary<String, String> list, String selectedValue)
        {

            var bs = new BindingSource { DataSource = list };

            cbo.DataSource = null;
            cbo.BeginUpdate();
            cbo.DisplayMember = "Value";
            cbo.ValueMember = "Key";
            cbo.DataSource = bs;
            cbo.EndUpdate();

            if (!String.IsNullOrEmpty(selectedValue))
            {
                cbo.SelectedValue = selectedValue;
            }

            if (cbo.SelectedIndex == -1 && list.Count > 0)
            {
                cbo.SelectedIndex = 0;
            }

        }

        internal static Boolean ShowVideoGameTag
        {
            get
            {
                if (!showVideoGameTag.HasValue)
                {
                    // Read once from configuration, default true.
                    showVideoGameTag = StaticClass.CheckConfig<Boolean>("FBSHOWVIDEOGAMETAG", "fbshowvideogametag", true);
                }
                return showVideoGameTag.Value;
            }
        }

        internal static Boolean HidePostOnGroup
        {
            get
            {
                if (!hidePostOnGroup.HasValue)
                {
                    // Read once, default true, so group posting is hidden unless configuration
                    // enables it.
                    hidePostOnGroup = StaticClass.CheckConfig<Boolean>("FBHIDEPOSTONGROUP", "fbhidepostongroup", true);
                }
                return hidePostOnGroup.Value;
            }
        }

        internal static Boolean HidePostOnEvent
        {
            get
            {
                if (!hidePostOnEvent.HasValue)
                {
                    // Read once, default true, so event posting is hidden unless configuration
                    // enables it.
                    hidePostOnEvent = StaticClass.CheckConfig<Boolean>("FBHIDEPOSTONEVENT", "fbhidepostonevent", true);
                }
                return hidePostOnEvent.Value;
            }
        }

        internal static Int32 MinFriendsCountForStream
        {
            get
            {
                return StaticClass.FacebookMinFriendsCountForStream;
            }
        }

        /// <summary>
        /// In web auth mode the button opens the wizard. In stream key mode it opens the stream key
        /// guide, matching the caption set in rbAuthStreamKey_CheckedChanged.
        /// </summary>
        private void btnEasySetup_Click(Object sender, EventArgs e)
        {
            if (rbAuthToken.Checked)
            {
                grpChannelCustom.SendToBack();
                showWizard(true, null, false);
            }
            else
            {
                pbAuthHelp_Click(sender, e);
            }
        }

        private Nullable<Int32> _videoHeightMixer;
        private Nullable<Int32> _videoWidthMixer;
        private String _framerateMixer;

        private Int32 videoHeightMixer
        {
            get
            {
                if (!_videoHeightMixer.HasValue)
                {
                    getMixerResolution();
                }
                return _videoHeightMixer.Value;
            }
        }

        private Int32 videoWidthMixer
        {
            get
            {
                if (!_videoWidthMixer.HasValue)
                {
                    getMixerResolution();
                }
                return _videoWidthMixer.Value;
            }
        }

        /// <summary>
        /// Expects the host "resolution" property as "width,height" with at least two parts. Each
        /// part parses with invariant culture, and a failure gives 0.
        /// </summary>
        private void getMixerResolution()
        {
            var resX = Host.GetProperty("resolution").Split(',');
            Int32 videoWidth;
            Int32.TryParse(resX[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out videoWidth);
            Int32 videoHeight;
            Int32.TryParse(resX[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out videoHeight);

            _videoWidthMixer = videoWidth;
            _videoHeightMixer = videoHeight;
        }

        private String framerateMixer
        {
            get
            {
                // Cached once non-null; a null from the host is re-queried on the next read.
                if (_framerateMixer == null)
                {
                    _framerateMixer = Host.GetProperty("framerate");
                }
                return _framerateMixer;
            }
        }

        private WizardConfig wizardConfig;
        private WizardConfig WizardConfig
        {
            get
            {
                if (wizardConfig == null)
                {
                    wizardConfig = new WizardConfig();
                    // For example, with the default factor and 130 rounded audio, row 6 column 4
                    // goes 6000 to 9000 to 8870, which becomes max_bitrate.
                    wizardConfig.max_bitrate = ResList_Adjusted.Max(r => r[4]);
                    wizardConfig.formatlist = getFormatList();
                }
                return wizardConfig;
            }
            set
            {
                wizardConfig = value;
            }
        }

        private String lastTestResultString;
        /// <summary>
        /// Deserialized test result. LastTestResult loads it lazily, and doTestsInWizard fills and
        /// saves it under testResultLock.
        /// </summary>
        private TestResult lastTestResult;
        private readonly object testResultLock = new object();
        private Nullable<Int64> cpuTestBaseFactor;
        internal Int64 CpuTestBaseFactor
        {
            get
            {
                if (!cpuTestBaseFactor.HasValue)
                {
                    // Divisor in the CPU load estimate of getRecommendedResolutionFps, read once
                    // from configuration.
                    cpuTestBaseFactor = StaticClass.CheckConfig<Int64>("FBCPUTESTFACTOR", "fbcputestfactor", 15552000);
                }
                return cpuTestBaseFactor.Value;
            }
        }
        private Nullable<Single> cpuTestThreshold;
        internal Single CpuTestThreshold
        {
            get
            {
                if (!cpuTestThreshold.HasValue)
                {
                    // Estimated total CPU percent at or below which the software encoder is
                    // accepted for a row.
                    cpuTestThreshold = StaticClass.CheckConfig<Single>("FBCPUTESTTHRESHOLD", "fbcputestthreshold", 60f);
                }
                return cpuTestThreshold.Value;
            }
        }
        private Nullable<Int32> bwtDurationMs;
        internal Int32 BwtDurationMs
        {
            get
            {
                if (!bwtDurationMs.HasValue)
                {
                    // Length of the bandwidth test's sending phase; it also scales that phase's
                    // progress.
                    bwtDurationMs = StaticClass.CheckConfig<Int32>("FBBWTDURMS", "fbbwtdurms", 5000);
                }
                return bwtDurationMs.Value;
            }
        }
        private Nullable<Int32> bwtPollMs;
        internal Int32 BwtPollMs
        {
            get
            {
                if (!bwtPollMs.HasValue)
                {
                    bwtPollMs = StaticClass.CheckConfig<Int32>("FBBWTPOLLMS", "bwtpollms", 1000);
                }
                return bwtPollMs.Value;
            }
        }
        private Nullable<Int32> bwtConnTimeoutMs;
        internal Int32 BwtConnTimeoutMs
        {
            get
            {
                if (!bwtConnTimeoutMs.HasValue)
                {
                    // Defaults to the test duration when not configured.
                    bwtConnTimeoutMs = StaticClass.CheckConfig<Int32>("FBBWTCONNTIMEOUTMS", "fbbwtconntimeoutms", BwtDurationMs);
                }
                return bwtConnTimeoutMs.Value;
            }
        }
        private Nullable<Int32> bwtConnPollMs;
        internal Int32 BwtConnPollMs
        {
            get
            {
                if (!bwtConnPollMs.HasValue)
                {
                    bwtConnPollMs = StaticClass.CheckConfig<Int32>("FBBWTCONNPOLLMS", "bwtconnpollms", 1000);
                }
                return bwtConnPollMs.Value;
            }
        }
        private Nullable<Int32> cpuTestSamples;
        internal Int32 CpuTestSamples
        {
            get
            {
                if (!cpuTestSamples.HasValue)
                {
                    // Number of CPU samples; it also scales the CPU phase's progress.
                    cpuTestSamples = StaticClass.CheckConfig<Int32>("FBCPUTESTSAMPLES", "fbcputestsamples", 5);
                }
                return cpuTestSamples.Value;
            }
        }
        internal Boolean IsStreaming
        {
            get
            {
                Boolean isStreaming;
                // Read fresh on each access; an unparsable value counts as not streaming.
                Boolean.TryParse(Host.GetProperty("isstreaming"), out isStreaming);
                return isStreaming;
            }
        }


        /// <summary>
        /// Persists LastTestResult as JSON under the service id and refreshes the cached string.
        /// Errors are logged and rethrown.
        /// </summary>
        private void saveTestResult()
        {
            if (null == LastTestResult)
                return;

            Utils.WriteToDebugView(String.Format("saveTestResult - thread: {0}", Thread.CurrentThread.ManagedThreadId), "devdebug");
            try
            {
                SetProfileData(ServiceId.ToString(), ProfileDataNames.LastTestResult, lastTestResultString = JsonSerializer.Serialize(LastTestResult));
            }
            catch (Exception e)
            {
                Utils.WriteToDebugView(e.ToString(), "devdebug");
                throw;
            }
        }

        TestResult LastTestResult
        {
            get
            {
                // Loaded only while the cached string is null. An empty stored value leaves the
                // string empty and the result null without reloading on each read.
                if (null == lastTestResultString)
                {
                    lastTestResultString = GetProfileData<String>(this.ServiceId.ToString(), ProfileDataNames.LastTestResult);
                    if (!String.IsNullOrEmpty(lastTestResultString))
                    {
                        lastTestResult = JsonSerializer.Deserialize<TestResult>(lastTestResultString);
                    }
                }
                return lastTestResult;
            }
            set
            {
                // Only replaces the in-memory object; saveTestResult persists it.
                lastTestResult = value;
            }
        }

        public override String ProfileId
        {
            get
            {
                // Keyed by service id plus username once oauth exists; before the constructor
                // creates it, the base id is used.
                return oauth != null ? this.ServiceId.ToString() + oauth.Username : base.ProfileId;
            }
        }

        public override String ProfileId2
        {
            get
            {
                // Same as ProfileId but keyed by user id; View and UseStreamKeyAuth store their
                // data under it.
                return oauth != null ? this.ServiceId.ToString() + oauth.UserId : base.ProfileId2;
            }
        }

        internal Boolean IsInAdvancedMode { get { return !cefWizard.Visible; } }
        private Nullable<Boolean> skipWizardOnOpen;
        internal Boolean SkipWizardOnOpen
        {
            get
            {
                if (!skipWizardOnOpen.HasValue)
                {
                    // With no environment name, only the configuration key is consulted; default
                    // false.
                    skipWizardOnOpen = StaticClass.CheckConfig<Boolean>(null, "skipfbwizardonopen", false);
                }
                return skipWizardOnOpen.Value;
            }
        }

        private Nullable<Boolean> useStreamKeyAuthDefault;

        internal Boolean UseStreamKeyAuthDefault
        {
            get
            {
                if (!useStreamKeyAuthDefault.HasValue)
                {
                    useStreamKeyAuthDefault = StaticClass.CheckConfig<Boolean>("USESTREAMKEYAUTH", "usestreamkeyauth", false);
                }
                return useStreamKeyAuthDefault.Value;
            }
            // The setter ignores its value; the result always comes from configuration.
            set
            {
            }
        }

        private Nullable<Boolean> useStreamKeyAuth;
        private Boolean UseStreamKeyAuth
        {
            get
            {
                if (!useStreamKeyAuth.HasValue)
                {
                    // Stored per account and channel name, so each channel remembers its own
                    // credential mode. A missing value reads as 0, meaning web auth.
                    useStreamKeyAuth = GetProfileData<Int32>(ProfileId2 + ChannelNameOverride, ProfileDataNames.UseStreamKeyAuth) != 0;
                }
                return useStreamKeyAuth.Value;
            }
            set
            {
                // Writes profile data only when the value actually changes.
                if (!useStreamKeyAuth.HasValue || useStreamKeyAuth.Value != value)
                {
                    useStreamKeyAuth = value;
                    SetProfileData(ProfileId2 + ChannelNameOverride, ProfileDataNames.UseStreamKeyAuth, useStreamKeyAuth.Value ? 1 : 0);
                }
            }
        }

        private Nullable<Int32> streamNameUnmaskedLength;
        private Int32 StreamNameUnmaskedLength
        {
            get
            {
                if (!streamNameUnmaskedLength.HasValue)
                {
                    streamNameUnmaskedLength = StaticClass.CheckConfig<Int32>("FBSTREAMNAMEUNMASKEDLENGTH", "fbstreamnameunmaskedlength", 7);
                }
                return streamNameUnmaskedLength.Value;
            }
        }

        /// <summary>
        /// Web-auth-only controls (bandwidth test, post targets, account link) are enabled only
        /// while web auth is selected.
        /// </summary>
        private void rbAuthToken_CheckedChanged(Object sender, EventArgs e)
        {
            pnlBwTest.Enabled = lblTestBW.Enabled = rbAuthToken.Checked;
            btnManageScheduledLiveVideos.Enabled = cboStreamChannel.Enabled = lblLiveVideoPostTo.Enabled = cboLiveVideoPostOn.Enabled = lblLiveVideoPostOn.Enabled = lnkUsername.Enabled = lblLiveUsername.Enabled = rbAuthToken.Checked;
        }

        private void rbAuthStreamKey_CheckedChanged(Object sender, EventArgs e)
        {
            // The stream key group is shown and enabled only in stream key mode. Raising it above
            // other controls and changing the Easy Setup caption keep btnEasySetup_Click's
            // behaviour consistent with the caption.
            grpChannelCustom.Visible = grpChannelCustom.Enabled = lblStreamName.Enabled = txtStreamName.Enabled = cboServer.Enabled = lblServer.Enabled = lblName.Enabled = txtName.Enabled = rbAuthStreamKey.Checked;


            if (rbAuthStreamKey.Checked)
            {
                grpChannelCustom.BringToFront();
                btnEasySetup.Text = GetLocalizedText("btnStreamKeyGuide");
            }
            else
            {
                grpChannelCustom.SendToBack();
                btnEasySetup.Text = GetLocalizedText(btnEasySetup.Name);
            }
        }

        private void lnkGetStreamKey_LinkClicked(Object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The URL comes from the href of the link markup in RawText.
            Utils.OpenLinkInBrowser(e.Link.LinkData as String);
            e.Link.Visited = true;
        }

        private void pbAuthHelp_Click(Object sender, EventArgs e)
        {
            Utils.OpenLinkInBrowser("https://links.example/bc/fc7345");
        }
        /// <summary>
        /// Validates the form, which may prompt for login, and then opens the pre-broadcast dialog
        /// in "editchannel" mode for the selected post-as entry. isDialogEntered blocks a second
        /// click until the dialog returns.
        /// </summary>
        private void btnSetStreamInfo_Click(object sender, EventArgs e)
        {
            if (isDialogEntered)
            {
                return;
            }
            isDialogEntered = true;
            var valid = OnBeforeValidate(false);

            try
            {
                if (!valid)
                {
                    return;
                }

                var args = new StartStreamArgs
                {
                    Channel = Channel,
                };

                oauth.ShowPreBroadcastDialog(args, "editchannel", (String)cboStreamChannel.SelectedValue, cboStreamChannel.Text, this);
            }
            finally
            {
                isDialogEntered = false;
            }
        }

        /// <summary>
        /// Keeps pnlBwTest placed just to the right of flpStreamInfo.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void flpStreamInfo_SizeChanged(object sender, EventArgs e)
        {
            // Uses a 4-pixel gap scaled by Overlay.ScaleX.
            pnlBwTest.Left = flpStreamInfo.Right + (int)(4 * Overlay.ScaleX);
        }

        /// <summary>
        /// Turns a wizard format id "HEIGHTxFPS" back into width, height and frame rate. "720x60"
        /// matches the 721 row, giving 1280, 720 and "60". "currentStageFormat" or an unknown id
        /// leaves 0, 0 and null, which the rest of the form treats as the stage format.
        /// </summary>
        private void getFormat(String format, out Int32 videoWidth, out Int32 videoHeight, out String framerate)
        {
            videoWidth = videoHeight = 0;
            framerate = null;
            if (format != "currentStageFormat")
            {
                foreach (var value in ResList_Adjusted)
                {
                    var videoHeight2 = value[2];
                    var fps = ResListByFps[value[0]];
                    if (String.Format("{0}x{1:0.##}", videoHeight2, fps) == format)
                    {
                        videoWidth = value[1];
                        videoHeight = videoHeight2;
                        framerate = fps.ToString("0.##");
                        break;
                    }
                }
            }
        }


        protected override void OnAudioBitrateChanged(Object sender, System.ComponentModel.CancelEventArgs e)
        {
            base.OnAudioBitrateChanged(sender, e);
            // New audio bitrates move the video limits and force the tip to rebuild its resolution
            // state.
            SetVideoBitrateLimits(cboAudioBitrate.Text);
            SetBalloonTip(true);
        }

        protected internal String BandwidthTestVideoId
        {
            get
            {
                // Kept in the channel's RTMP config so it is saved along with the channel.
                return Channel.GetRtmpConfig(BandwidthTestVideoIdKey);
            }
            set
            {
                Channel.SetRtmpConfig(BandwidthTestVideoIdKey, value);
            }
        }

        protected override void OnBeforeFixChannelSettings(Boolean isEditing)
        {
            base.OnBeforeFixChannelSettings(isEditing);
            if (null != Channel && Channel.IsPreInstalled)
            {
                // Pre-installed channels are reset to ChannelDefaults2 before the base fixes
                // settings.
                Channel.CopyFrom2(ChannelDefaults2);
            }
        }

        /// <summary>
        /// Keys starting with "next|" are load-more placeholders. Selecting one fetches the next
        /// page for the current target. The placeholder is replaced by the fetched items at the
        /// same position, the list is rebound, and the first new item is selected. Any other
        /// selection just records its key in postAs2.
        /// </summary>
        private void cboStreamChannel_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cboStreamChannel.SelectedItem == null)
            {
                return;
            }

            var selectedValue = (KeyValuePair<String, String>)(cboStreamChannel.SelectedItem);
            if (String.IsNullOrEmpty(selectedValue.Key) || !selectedValue.Key.StartsWith("next|"))
            {
                postAs2 = selectedValue.Key;
                return;
            }

            PostOnEnum postOn = (PostOnEnum)this.cboLiveVideoPostOn.SelectedValue;
            switch (postOn)
            {
                case PostOnEnum.GROUP_WALL:
                    // Substring(5) strips "next|" and leaves the paging reference.
                    var groups = oauth.FetchNextGroups(selectedValue.Key.Substring(5));
                    if (null != groups)
                    {
                        var bs = (BindingSource)cboStreamChannel.DataSource;
                        if (null != bs)
                        {
                            var dic = (Dictionary<String, String>)bs.DataSource;
                            if (null != dic)
                            {
                                // Example: [A, B, next|X] with index 2 becomes [A, B], then the
                                // fetched [C, D, next|Y] are inserted at 2 and index 2 (C) is
                                // selected. ToDictionary throws if a fetched key already exists.
                                var index = cboStreamChannel.SelectedIndex;
                                dic.Remove(selectedValue.Key);
                                var l = dic.ToList();
                                dic = new Dictionary<String, String>();
                                GenerateGroupList(ref dic, groups);
                                l.InsertRange(index, dic.ToList());
                                dic = l.ToDictionary(x => x.Key, y => y.Value);
                                BindList(cboStreamChannel, dic, null);
                                cboStreamChannel.SelectedIndex = index;
                            }
                        }
                    }
                    break;

                case PostOnEnum.EVENT:
                    if (selectedValue.Key.StartsWith("next|userevents|"))
                    {
                        // Substring(16) strips "next|userevents|".
                        var events = oauth.FetchNextUserEvents(selectedValue.Key.Substring(16));
                        if (null != events)
                        {
                            var bs = (BindingSource)cboStreamChannel.DataSource;
                            if (null != bs)
                            {
                                var dic = (Dictionary<String, String>)bs.DataSource;
                                if (null != dic)
                                {
                                    var index = cboStreamChannel.SelectedIndex;
                                    dic.Remove(selectedValue.Key);
                                    var l = dic.ToList();
                                    dic = new Dictionary<String, String>();
                                    GenerateUserEventList(ref dic, events);
                                    l.InsertRange(index, dic.ToList());
                                    dic = l.ToDictionary(x => x.Key, y => y.Value);
                                    BindList(cboStreamChannel, dic, null);
                                    cboStreamChannel.SelectedIndex = index;
                                }
                            }
                        }
                    }
                    else if (selectedValue.Key.StartsWith("next|pageevents|"))
                    {
                        // Splitting into at most 4 parts keeps the paging reference whole even if
                        // it contains '|': "next|pageevents|<account>|<ref>".
                        var idx = selectedValue.Key.Split(new Char[] { '|' }, 4);
                        var accountId = idx[2];
                        var events = oauth.FetchNextPageEvents(accountId, idx[3]);
                        if (null != events)
                        {
                            var bs = (BindingSource)cboStreamChannel.DataSource;
                            if (null != bs)
                            {
                                var dic = (Dictionary<String, String>)bs.DataSource;
                                if (null != dic)
                                {
                                    var index = cboStreamChannel.SelectedIndex;
                                    dic.Remove(selectedValue.Key);
                                    var l = dic.ToList();
                                    dic = new Dictionary<String, String>();
                                    // The account's name labels the page-owned entries; the
                                    // account must still be in the current user's list.
                                    var accountName = oauth.CurrentUser.accounts.data.Find(ac => ac.id == accountId).name;
                                    Dictionary<String, String> asPageToPageEventList = new Dictionary<String, String>();
                                    GeneratePageEventList(ref dic, ref asPageToPageEventList, events, oauth.CurrentUser.id, accountId, accountName, null);
                                    if (asPageToPageEventList.Count > 0)
                                    {
                                        Utility.AddRange(dic, asPageToPageEventList);
                                    }
                                    l.InsertRange(index, dic.ToList());
                                    dic = l.ToDictionary(x => x.Key, y => y.Value);
                                    BindList(cboStreamChannel, dic, null);
                                    cboStreamChannel.SelectedIndex = index;
                                }
                            }
                        }
                    }
                    break;

                case PostOnEnum.PAGE_WALL:
                    var accounts = oauth.FetchNextAccounts(selectedValue.Key.Substring(5));
                    if (null != accounts)
                    {
                        var bs = (BindingSource)cboStreamChannel.DataSource;
                        if (null != bs)
                        {
                            var dic = (Dictionary<String, String>)bs.DataSource;
                            if (null != dic)
                            {
                                var index = cboStreamChannel.SelectedIndex;
                                dic.Remove(selectedValue.Key);
                                var l = dic.ToList();
                                dic = new Dictionary<String, String>();
                                GeneratePageList(ref dic, accounts);
                                l.InsertRange(index, dic.ToList());
                                dic = l.ToDictionary(x => x.Key, y => y.Value);
                                BindList(cboStreamChannel, dic, null);
                                cboStreamChannel.SelectedIndex = index;
                            }
                        }
                    }
                    break;
            }
        }

        #region generate post-as list
        /// <summary>
        /// Decodes a saved post-as value and builds the matching key/text list. USER_WALL replaces
        /// an unknown target. The field postOn is then re-read from the combo, so it reflects what
        /// the combo really selected. Event, group and page targets dereference oauth.CurrentUser,
        /// so they require a loaded user. An empty result gets a single empty entry.
        /// </summary>
        protected void GeneratePostOptionsList(out Dictionary<String, String> list, String postAs, out String postAs2, Boolean findSavedId = false)
        {
            list = new Dictionary<String, String>();
            String accessToken, id;
            postAs2 = oauth.ReadPostAsValues(postAs, out accessToken, out postOn, out id);

            cboLiveVideoPostOn.SelectedValue = postOn == PostOnEnum.UNKNONWN ? PostOnEnum.USER_WALL : postOn;
            postOn = cboLiveVideoPostOn.SelectedValue == null ? PostOnEnum.UNKNONWN : (PostOnEnum)cboLiveVideoPostOn.SelectedValue;

            FacebookUser user = oauth.CurrentUser;
            switch (postOn)
            {
                case PostOnEnum.USER_WALL:
                    list.Add(oauth.UserId + "|" + oauth.UserId, oauth.Username);
                    break;
                case PostOnEnum.EVENT:
                    var savedEventType = Channel.GetRtmpConfig("live_video_post_on_event_type");
                    if (null != user.events)
                    {
                        // The saved event id is passed on only if it was saved as a user event
                        // ("1"), and only when findSavedId is set.
                        GenerateUserEventList(ref list, user.events, findSavedId && savedEventType == "1" ? id : null);
                    }
                    if (null != user.accounts)
                    {
                        // The saved event id is passed on only if it was saved as a page event
                        // ("5").
                        GeneratePageEventList(ref list, user.accounts, user.id, findSavedId && savedEventType == "5" ? id : null);
                    }
                    break;
                case PostOnEnum.GROUP_WALL:
                    if (null != user.groups)
                    {
                        GenerateGroupList(ref list, user.groups, findSavedId ? id : null);
                    }
                    break;
                case PostOnEnum.PAGE_WALL:
                    if (null != user.accounts)
                    {
                        GeneratePageList(ref list, user.accounts, findSavedId ? id : null);
                    }
                    break;
            }
            if (list.Count == 0)
            {
                list.Add("", "");
            }
        }

        /// <summary>
        /// Page events are listed twice: as the user (keys "userId|eventId") and as the owning page
        /// (keys "accountId|eventId"). All page-owned entries are appended after every user entry.
        /// </summary>
        private void GeneratePageEventList(ref Dictionary<String, String> list, FacebookAccounts accounts, String userId, String savedId = null)
        {
            var asPageToPageEventList = new Dictionary<String, String>();
            foreach (var account in accounts.data)
            {
                if (null != account.events)
                {
                    GeneratePageEventList(ref list, ref asPageToPageEventList, account.events, userId, account.id, account.name, savedId);
                }
            }
            if (asPageToPageEventList.Count > 0)
            {
                Utility.AddRange(list, asPageToPageEventList);
            }
        }

        /// <summary>
        /// Adds one page's events to both dictionaries and, if more exist, a
        /// "next|pageevents|account|ref" placeholder. The indexer assignment means an event seen
        /// twice overwrites instead of throwing. Before listing, the saved id is passed to
        /// GetPageEvent with true; its result is not used here.
        /// </summary>
        private Paging GeneratePageEventList(ref Dictionary<String, String> list, ref Dictionary<String, String> asPageToPageEventList, FacebookEvents events, String userId, String accountId, String accountName, String savedId = null)
        {
            if (!String.IsNullOrEmpty(savedId))
            {
                oauth.CurrentUser.GetPageEvent(savedId, true);
            }
            Paging paging = null;
            foreach (var @event in events.data)
            {
                // EventTextTemplate takes the owner's name and the event name as its two
                // arguments.
                list[userId + "|" + @event.id] = String.Format(GetLocalizedText("EventTextTemplate"), oauth.Username, @event.name);
                asPageToPageEventList[accountId + "|" + @event.id] = String.Format(GetLocalizedText("EventTextTemplate"), accountName, @event.name);
            }

            if (null != (paging = events.paging) && !String.IsNullOrEmpty(paging.next))
            {
                list.Add("next|pageevents|" + accountId + "|" + paging.next, GetLocalizedText("LoadMorePageEvents"));
            }
            return paging;
        }

        /// <summary>
        /// Lists the user's events under "userId|eventId" and adds a "next|userevents|ref"
        /// placeholder when more exist. Before listing, the saved id is passed to GetUserEvent with
        /// true.
        /// </summary>
        private void GenerateUserEventList(ref Dictionary<String, String> list, FacebookEvents events, String savedId = null)
        {
            if (!String.IsNullOrEmpty(savedId))
            {
                oauth.CurrentUser.GetUserEvent(savedId, true);
            }
            foreach (var @event in events.data)
            {
                list[oauth.UserId + "|" + @event.id] = String.Format(GetLocalizedText("EventTextTemplate"), oauth.Username, @event.name);
            }

            Paging paging;
            if (null != (paging = events.paging) && !String.IsNullOrEmpty(paging.next))
            {
                list.Add("next|userevents|" + paging.next, GetLocalizedText("LoadMoreUserEvents"));
            }
        }

        /// <summary>
        /// Pages use "pageId|pageId" keys because a page posts as itself. Add throws on a duplicate
        /// page id.
        /// </summary>
        private void GeneratePageList(ref Dictionary<String, String> list, FacebookAccounts accounts, String savedId = null)
        {
            if (!String.IsNullOrEmpty(savedId))
            {
                oauth.CurrentUser.GetPage(savedId);
            }
            foreach (var account in accounts.data)
            {
                list.Add(account.id + "|" + account.id, account.name);
            }
            Paging paging;
            if (null != (paging = accounts.paging) && !String.IsNullOrEmpty(paging.next))
            {
                list.Add("next|" + paging.next, GetLocalizedText("LoadMorePages"));
            }
        }

        /// <summary>
        /// Groups use "userId|groupId" keys because the user posts into the group. Add throws on a
        /// duplicate group id.
        /// </summary>
        private void GenerateGroupList(ref Dictionary<String, String> list, FacebookGroups groups, String savedId = null)
        {
            if (!String.IsNullOrEmpty(savedId))
            {
                oauth.CurrentUser.GetGroup(savedId);
            }
            foreach (var group in groups.data)
            {
                list.Add(oauth.UserId + "|" + group.id, String.Format(GetLocalizedText("GroupTextTemplate"), oauth.Username, group.name));
            }

            Paging paging;
            if (null != (paging = groups.paging) && !String.IsNullOrEmpty(paging.next))
            {
                list.Add("next|" + paging.next, GetLocalizedText("LoadMoreGroups"));
            }
        }
        #endregion

        /// <summary>
        /// One monitor per form, polling every 15000 ms. Later calls return the same instance
        /// whatever channelName is.
        /// </summary>
        public override IStreamStat CreateStreamMonitor(String channelName)
        {
            if (null == monitor)
            {
                monitor = new FacebookLiveStreamMonitor(this) { Interval = 15000 };
                monitor.SetFetchChannelMetricsHandler(OnFetchChannelMetrics);
            }
            return monitor;
        }

        /// <summary>
        /// Refreshes viewer counts only for the listed video statuses. A failed update sets
        /// StopStream, and any StopStream request stops the monitor.
        /// </summary>
        private void OnFetchChannelMetrics()
        {
            if (null == monitor || monitor.HideViewerCount)
            {
                return;
            }

            Int32 currentViewers = 0;
            Int32 totalViews = 0;
            String status = null;
            String message = null;
            if (oauth.UpdateMonitor(out currentViewers, out totalViews, out status, out message))
            {
                if (!String.IsNullOrEmpty(status) && (status.Equals("LIVE") || status.Equals("LIVE_STOPPED") || status.Equals("PROCESSING") || status.Equals("VOD")))
                {
                    monitor.UpdateMonitor(currentViewers, totalViews);
                }
            }
            else
            {
                monitor.StopStream = true;
            }

            if (monitor.StopStream)
            {
                monitor.Stop();
            }
        }

        /// <summary>
        /// Ignored while the form fills itself. Picking an entry marked "requires permission"
        /// starts a scoped login. The post-as list is then rebuilt for the new target without
        /// reading the saved value.
        /// </summary>
        private void cboLiveVideoPostOn_SelectedIndexChanged(Object sender, EventArgs e)
        {
            if (programmaticChange)
            {
                return;
            }

            if (cboLiveVideoPostOn.Text.Contains(GetLocalizedText("lblRequiresPermission")))
            {
                var cbo = (ComboBox)sender;
                postOn = (PostOnEnum)cbo.SelectedValue;
                DoAuthForScopes(postOn);
            }
            FillPostAsList(cboStreamChannel, false);
        }

        /// <summary>
        /// Logs in again with the scopes for postOn: a list ["a", "b"] becomes "a,b". Null or empty
        /// lists pass null. The post-on list is reloaded but not the post-as list. If login
        /// succeeds and the field holds a different target, the requested one is selected again.
        /// </summary>
        private Boolean DoAuthForScopes(PostOnEnum postOn)
        {
            var scopeList = postOnPermissions[postOn];
            String scopes = null;
            if (scopeList != null && scopeList.Count > 0)
            {
                scopes = String.Join(",", scopeList.ToArray());
            }

            var result = DoAuth(scopes, true, false);
            if (result && postOn != this.postOn)
            {
                cboLiveVideoPostOn.SelectedValue = postOn;
            }
            return result;
        }

        #region Manage Scheduled Live Video

        /// <summary>
        /// Same flow as btnSetStreamInfo_Click, but opens the pre-broadcast dialog in "manage"
        /// mode.
        /// </summary>
        private void btnManageScheduledLiveVideos_Click(object sender, EventArgs e)
        {
            if (isDialogEntered)
            {
                return;
            }
            isDialogEntered = true;

            var valid = OnBeforeValidate(false);
            try
            {
                if (!valid)
                {
                    return;
                }

                var args = new StartStreamArgs
                {
                    Channel = Channel,
                };

                oauth.ShowPreBroadcastDialog(args, "manage", (String)cboStreamChannel.SelectedValue, cboStreamChannel.Text, this);
            }
            finally
            {
                isDialogEntered = false;
            }
        }

        public override bool SupportsAds { get { return StaticClass.FacebookSupportAds; } }
        #endregion

        /// <summary>
        /// Builds the resolution tip state from the explicit resolution, or from the mixer one when
        /// both are 0. The first call creates the tip; later calls update its selected resolution
        /// and frame rate only when they changed.
        /// </summary>
        private void SetBalloonTip(Boolean audioBitrateChanged = false)
        {
            if (audioBitrateChanged)
            {
                CurResJsonFlag = null;
            }
            var videoWidth = _videoWidth == 0 && _videoHeight == 0 ? String.Format("{0} x {1}", videoWidthMixer, videoHeightMixer) : String.Format("{0} x {1}", _videoWidth, _videoHeight);

            var resAxB = videoWidth.Split(new String[] { " x " }, 2, StringSplitOptions.None);

            mixerWidth = Convert.ToInt32(resAxB[0]);
            mixerHeight = Convert.ToInt32(resAxB[1]);
            // Known sizes get their named key; anything else uses "<height>p". For example, 1280 x
            // 720 gives "720p" and the JSON {"key":"720p", "size":"1280 x 720"}.
            var key = (videoWidth.Equals("426 x 240") ? "240p"
                : videoWidth.Equals("640 x 360") ? "360p"
                : videoWidth.Equals("854 x 480") ? "480p"
                : videoWidth.Equals("1280 x 720") ? "720p"
                : videoWidth.Equals("1920 x 1080") ? "1080p" : mixerHeight + "p");

            var curResJson = "{\"key\":\"" + key + "\", \"size\":\"" + videoWidth + "\"}";
            // decimal.Parse here uses the current culture, unlike the invariant parsing elsewhere.
            var curFpsJson = String.IsNullOrEmpty(_framerate) ? mixerFps : decimal.Parse(_framerate);

            if (CurResJsonFlag != curResJson)
            {
                var weiscore = Host.GetWeiScore();
                // Capability comes from the host's score for the mixer-nearest frame rate and the
                // resolution above.
                var isResCapable = weiscore.IsFpsCapable(closestFps, mixerWidth, mixerHeight);
                if (String.IsNullOrEmpty(CurResJsonFlag))
                {
                    Utility.InvokeIfRequired(this, () =>
                    {
                        if (null == balloonTip || balloonTip.IsDisposed)
                        {
                            balloonTip = new fBalloontip(MenuName, curResJson, isResCapable, curFpsJson, this);
                        }
                    });
                    CurFpsJsonFlag = curFpsJson;
                    balloonTip.BeforeNavigation += new EventHandler(balloonTip_BeforeNavigation);
                }
                else
                {
                    balloonTip.cBalloonTip.SetSelectedResolution(curResJson);
                }
                CurResJsonFlag = curResJson;
            }
            if (CurFpsJsonFlag != curFpsJson)
            {
                balloonTip.cBalloonTip.SetSelectedFramerate(curFpsJson);
                CurFpsJsonFlag = curFpsJson;
            }
        }

        #region show mixer balloon tip
        /// <summary>
        /// Posted to the overlay's context so it runs after navigation starts. If another window is
        /// active, this form is activated again.
        /// </summary>
        void balloonTip_BeforeNavigation(object sender, EventArgs e)
        {
            Overlay.Context.Post(_ =>
            {
                var h1 = WindowWrapper.GetActiveWindow();
                Utils.WriteToDebugView("fg window balloonTip_LoadEnd3 pre-activate: " + h1.ToInt64() + "/" + h1.ToInt64().ToString("X") + " " + Win32.GetWindowText(h1), "pvdebug");
                if (h1 != Handle)
                {
                    this.Activate();
                    Utils.WriteToDebugView("fg window balloonTip_LoadEnd3 post-activate: " + h1.ToInt64() + "/" + h1.ToInt64().ToString("X") + " " + Win32.GetWindowText(h1), "pvdebug");
                }
            }, null);
        }

        protected override void OnVideoEncodingConfigAfterShowDialog(QuameLix.ControlLibrary.VideoEncodingConfig vec)
        {
            base.OnVideoEncodingConfigAfterShowDialog(vec);

            // Reads the resolution and frame rate chosen in the encoding dialog back into the
            // form, then refreshes the tip.
            GetResolutionValues(vec.cboResolution.SelectedIndex, ref _videoWidth, ref _videoHeight);
            _framerate = vec.GetFps();
            SetBalloonTip();
        }
        #endregion

        #region Wizard
        internal List<List<int>> ResList_Adjusted
        {
            get
            {
                if (null == resList_Adjusted)
                {
                    // Deep-copies each row so adjustments never change the static ResList.
                    resList_Adjusted = new List<List<int>>(ResList.Select(a => new List<int>(a.ToArray())).ToArray());

                    if (Allow60FpsForFacebookLive)
                    {
                        // Rows 4 and 6 are the 60 fps rows. Their columns 3–5 are multiplied by (1
                        // + FpsFactor).
                        int[] needsAdjust = { 4, 6 };
                        foreach (int i in needsAdjust)
                        {
                            resList_Adjusted[i][3] = (int)(((decimal)((decimal)resList_Adjusted[i][3] / 30 * 30 * FpsFactor)) + resList_Adjusted[i][3]);
                            resList_Adjusted[i][4] = (int)(((decimal)((decimal)resList_Adjusted[i][4] / 30 * 30 * FpsFactor)) + resList_Adjusted[i][4]);
                            resList_Adjusted[i][5] = (int)(((decimal)((decimal)resList_Adjusted[i][5] / 30 * 30 * FpsFactor)) + resList_Adjusted[i][5]);
                        }
                    }

                    // Every row's bitrates then lose the rounded audio rate. For example, with the
                    // default factor and 130 audio, row 4 becomes 3620, 5870 and 2120. The audio
                    // rate in effect at the first access is kept.
                    foreach (var item in resList_Adjusted)
                    {
                        item[3] = item[3] - kbitAudioRateRounded;
                        item[4] = item[4] - kbitAudioRateRounded;
                        item[5] = item[5] - kbitAudioRateRounded;
                    }
                }
                return resList_Adjusted;
            }
        }

        public Int32 MaxVideoBitrateRecommended
        {
            get
            {
                if (!maxVideoBitrateRecommended.HasValue)
                {
                    // With the default factor and 130 audio, row 6 gives 4500 * 1.5 - 130 = 6620.
                    maxVideoBitrateRecommended = ResList_Adjusted.Max(r => r[3]);
                }
                return maxVideoBitrateRecommended.Value;
            }
        }

        /// <summary>
        /// Runs the wizard's tests while reporting progress: the start, connection 5–15, sending
        /// 15–35 and CPU 35–100. It stores the bandwidth and CPU results and the recommendation
        /// derived from them. While streaming, the tests are skipped, and with no stored result
        /// nothing is recommended. The config is pushed to the wizard on a pool thread at the end.
        /// </summary>
        private void doTestsInWizard(Boolean callShow = true, Boolean resave = true, Boolean setRecommendedValues = true)
        {
            if (callShow)
            {
                setWizardTestProgress(0);
            }

            isTesting = true;
            WizardConfig.progress = 0;
            var isStreaming = IsStreaming;
            try
            {
                var success = true;
                if (!resave)
                {
                    success = true;
                    if (!isStreaming)
                    {
                        ThreadPool.QueueUserWorkItem((s) => setWizardTestProgressIncrement(5));
                    }
                }
                else
                {
                    // With resave, the form is validated and saved as a bandwidth test first,
                    // which may create a temporary live video.
                    success = ValidateAndSave(true);
                    if (success)
                    {
                        if (!isStreaming)
                        {
                            ThreadPool.QueueUserWorkItem((s) => setWizardTestProgressIncrement(3));
                        }
                        success = OnBeforeTestBandwidth2();
                        if (!isStreaming)
                        {
                            ThreadPool.QueueUserWorkItem((s) => setWizardTestProgressIncrement(2));
                        }
                    }
                }
                if (success)
                {
                    // Tests run on a copy configured at the highest recommended video bitrate and
                    // the rounded audio rate, leaving the channel unchanged.
                    var channel = Channel.Clone();
                    channel.MaxBitrate = MaxVideoBitrateRecommended.ToString(NumberFormatInfo.InvariantInfo);
                    channel.ABitRate = kbitAudioRateRounded.ToString(NumberFormatInfo.InvariantInfo);
                    BWTestResult textBitrateResult = null;
                    CpuTestResult cpuTestResult = null;

                    if (!isStreaming)
                    {
                        ManualResetEventSlim waitHandle = new ManualResetEventSlim(false);
                        try
                        {
                            textBitrateResult = Host.StartBWTest(channel, BwtConnPollMs, BwtConnTimeoutMs, BwtPollMs, BwtDurationMs,
                            (e) =>
                            {
                                // Example: polling 2500 ms of a 5000 ms timeout gives round(0.5 *
                                // 10) = 5, so progress 10. Once connected it is 15.
                                var p = e.Connected ? 10 : (Int32)Math.Round(e.ConnectionPollMs / ((decimal)BwtConnTimeoutMs) * 10);
                                Utils.WriteToDebugView(String.Format("p={2}, ConnectionPollMs={0}, Connected={1}", e.ConnectionPollMs, e.Connected, p));
                                setWizardTestProgress(p + 5);
                            },
                            (e) =>
                            {
                                // Example: 2500 ms of 5000 ms sending gives 10, so progress 25. A
                                // full run gives 35.
                                var p = e.TestingPollMs >= BwtDurationMs ? 20 : (Int32)Math.Round(e.TestingPollMs / ((decimal)BwtDurationMs) * 20);
                                Utils.WriteToDebugView(String.Format("p={2}, TestingPollMs={0}, AvgSendBytesPerSec={1}", e.TestingPollMs, e.AvgSendBytesPerSec, p));
                                setWizardTestProgress(p + 15);
                            }
                            );
                        }
                        catch (Exception ex)
                        {
                            QuameLix.ControlLibrary.Utils.LogException(ex, "Bandwidth test failed on " + Channel.Name, "", "");
                        }
                        waitHandle.Set();

                        ManualResetEventSlim waitHandle2 = null;

                        waitHandle2 = new ManualResetEventSlim(false);
                        try
                        {
                            cpuTestResult = Host.DoCpuTest(CpuTestSamples, 
                            (e) =>
                            {
                                // Example: 2 of 5 samples gives round(26) = 26, so progress 61.
                                // All samples give 100.
                                var p = e.SamplingCount >= CpuTestSamples ? 65 : (Int32)Math.Round(e.SamplingCount / ((decimal)CpuTestSamples) * 65);
                                Utils.WriteToDebugView(String.Format("p={3}, SamplingCount={0}, CpuTotalPercent={1}, CpuEncodingPercent={2}", e.SamplingCount, e.CpuTotalPercent, e.CpuEncodingPercent, p));
                                setWizardTestProgress(p + 35);
                            });
                        }
                        catch (Exception ex)
                        {
                            QuameLix.ControlLibrary.Utils.ShowException(ex, "CPU test failed on " + Channel.Name, "", "", true);
                        }
                        waitHandle2.Set();

                        while (!waitHandle.Wait(100))
                        {
                            if (Utils.DoEvents())
                            {
                                break;
                            }
                        }
                        if (null != waitHandle2)
                        {
                            while (!waitHandle2.Wait(100))
                            {
                                if (Utils.DoEvents())
                                {
                                    break;
                                }
                            }
                        }

                        if (null == LastTestResult)
                        {
                            LastTestResult = new TestResult();
                        }
                        // Timestamped so showWizard can rerun tests once a result is a day old.
                        LastTestResult.TestTimeStamp = DateTime.Now;
                        LastTestResult.audio_bitrate = (Int32)kbitAudioRate;
                    }

                    // Deletes the temporary live video before results are processed.
                    OnAfterTestBandwidth2();
                    var resFpsIndex = 0;
                    String encoder = null;
                    if (null != LastTestResult)
                    {
                        lock (testResultLock)
                        {
                            //save to LastTestResult
                            if (null != textBitrateResult)
                            {
                                LastTestResult.bitrate = (Int32)textBitrateResult.AvgSendKilobitsPerSecond;
                            }
                            // The measured total minus audio picks both a capped bitrate and the
                            // highest row it supports.
                            LastTestResult.recommended_bitrate = getRecommendedBitrate(LastTestResult.bitrate - LastTestResult.audio_bitrate, out resFpsIndex);
                            if (null != cpuTestResult)
                            {
                                LastTestResult.cpu = cpuTestResult;
                            }
                            // The CPU result may lower that row and chooses the encoder.
                            LastTestResult.resfpsindex = resFpsIndex = getRecommendedResolutionFps(LastTestResult.cpu, resFpsIndex, out encoder);
                            LastTestResult.encoder = encoder;

                            saveTestResult();
                        }
                    }

                    if (setRecommendedValues)
                    {
                        SetRecommendedValues();
                    }
                }

                ThreadPool.QueueUserWorkItem((s) => setWizardConfig());
            }
            finally
            {
                isTesting = false;
            }
        }

        /// <summary>
        /// Applies LastTestResult to the controls, so it must not be null. It sets the bitrate, the
        /// encoder (libx264ext is swapped for a recommended NVENC encoder when one exists), and the
        /// row's resolution and frame rate.
        /// </summary>
        private void SetRecommendedValues()
        {
            numMaxBitrate2.SetValueSafe(LastTestResult.recommended_bitrate);

            if (!String.IsNullOrEmpty(LastTestResult.encoder))
            {
                //auto pick fastest encoder if x264ext is recommended and other encoders are capable
                if (LastTestResult.encoder.Equals("libx264ext"))
                {
                    var newEncoder = checkOtherVideoEncoders(true);
                    if (!String.IsNullOrEmpty(newEncoder))
                    {
                        LastTestResult.encoder = newEncoder;
                    }
                }
                cboCodecValue = LastTestResult.encoder;
            }

            var resXfps = ResList_Adjusted[LastTestResult.resfpsindex];
            _videoWidth = resXfps[1]; _videoHeight = resXfps[2];
            Utils.WriteToDebugView(String.Format("recommended: _videoWidth={0}, _videoHeight={1}", _videoWidth, _videoHeight), "devdebug");
            lblNVResolution.Text = GetResolutionsText(_videoWidth, _videoHeight);

            var fpsValue = ResListByFps[resXfps[0]];
            _framerate = fpsValue.ToString("0.##");
            Utils.WriteToDebugView(String.Format("recommended: _framerate={0}", _framerate), "devdebug");
            lblNVFPS.Text = _framerate;
        }

        private void setWizardTestProgressIncrement(Int32 progress)
        {
            // The read-modify-write is not atomic; the increments are queued from doTestsInWizard.
            WizardConfig.progress += progress;
            setWizardConfig("loading");
        }

        private void setWizardTestProgress(Int32 progress)
        {
            WizardConfig.progress = progress;
            setWizardConfig("loading");
        }

        private void resetWizardTestProgress()
        {
            WizardConfig.progress = 0;
            setWizardConfig("loading");
        }

        private Int32 getKbitAudio(Int32 abitrate)
        {
            // With kbit rates in use, 128000 becomes 128.
            return UseKbitAudioRate ? (Int32)(abitrate / 1000F) : abitrate;
        }

        /// <summary>
        /// Shows or hides the wizard. Without a complete login, the state is forced to "login". The
        /// first call installs the load handler and loads the HTML page, then returns. Later calls
        /// either start tests when a logged-in user has no stored result, or just push the config.
        /// </summary>
        private void showWizard(Boolean show = true, String state = "form", Boolean setRecommendedValuesFromTest = true)
        {
            var isLoggedIn = oauth.HasSavedAuthorization && oauth.CurrentUser != null && !String.IsNullOrEmpty(oauth.CurrentUser.id);
            if (!isLoggedIn)
            {
                state = "login";
            }
            else if (String.IsNullOrEmpty(state))
            {
                state = "form";
            }

            cefWizard.Visible = show;
            if (null == cefWizard.LoadEnd)
            {
                cefWizard.LoadEnd = (o, url) =>
                {
                    // Sizes the page in unscaled pixels: a 600-pixel client width at scale 1.5 is
                    // sent as 400.
                    cefWizard.ProcessJSCallback("set-dialog-size", String.Format("width={0}&height={1}",
                        (int)(ClientSize.Width / Overlay.ScaleX),
                        (int)(ClientSize.Height / Overlay.ScaleY)
                    ), devDebug);

                    if (!show)
                    {
                        cefWizard.Hide();
                    }

                    cefWizard_LoadEnd(o, url);

                    if (show)
                    {
                        cefWizard.Show();

                        // Missing or day-old results trigger tests, but only when the requested
                        // state is "loading". A fresh result switches a logged-in user to the form
                        // and, for new channels, applies the measured bitrate minus audio.
                        if (LastTestResult == null || (DateTime.Now - LastTestResult.TestTimeStamp).Days >= 1)
                        {
                            if (state == "loading")
                            {
                                setWizardTestProgress(0);
                                BeginInvoke(new Action(() => doTestsInWizard(false, true, setRecommendedValuesFromTest)));
                            }
                        }
                        else
                        {
                            if (isLoggedIn)
                            {
                                state = "form";
                            }
                            if (isAdding)
                            {
                                numMaxBitrate2.SetValueSafe(LastTestResult.bitrate - (int)kbitAudioRate);
                            }
                        }
                    }

                    setWizardConfig(state);
                };
                var content = CefControl.GetResourceFileContent(GetType().Assembly, "facebook_live_properties.html", true);

                cefWizard.Url = Utils.HandleRemoteDebugXSplit(content);

                cefWizard.OnProcessJSCall = cefWizard_ProcessJSCall;
                return;
            }

            if (isLoggedIn && null == LastTestResult)
            {
                setWizardTestProgress(0);
                BeginInvoke(new Action(() => doTestsInWizard(false, true, setRecommendedValuesFromTest)));
            }
            else
            {
                setWizardConfig(state);
            }

            if (show && !cefWizard.Visible)
            {
                cefWizard.Show();
            }
        }

        /// <summary>
        /// Copies form state into the shared WizardConfig under cfgLock and sends it to the page as
        /// "set-config" JSON. It covers the user, post target, bitrate limits, encoders, format,
        /// test thresholds and the page/group/event choices. The permission flags are 0 when the
        /// scopes are granted and 1 when they are missing.
        /// </summary>
        private void setWizardConfig(String state = "form")
        {
            String json;
            lock (cfgLock)
            {
                cfg = this.WizardConfig;
                cfg.state = state;
                FacebookUser user = oauth.CurrentUser;
                if (null != user)
                {
                    cfg.fullname = user.name;
                }
                else
                {
                    cfg.fullname = null;
                }
                cfg.social = "xsplit";
                cfg.SetPostToString(postOn);
                // Sends the target part of "ownerId|targetId"; "12|34" gives "34". A non-empty
                // postAs2 must contain '|'.
                cfg.post_as = String.IsNullOrEmpty(postAs2) ? "" : postAs2.Split(new Char[] { '|' }, 2)[1];
                cfg.bitrate = (Int32)numMaxBitrate2.Value;
                cfg.min_bitrate = minimumMaxrate;

                // The encoder list is built once per config. libx264ext is labelled software, and
                // the VCE, NVENC and QSV variants are labelled hardware only if allowed. Keys
                // matching none of these prefixes are left out.
                if (null == cfg.encoderlist)
                {
                    cfg.encoderlist = new Dictionary<String, String>();
                    foreach (var value in VideoCodecs)
                    {
                        if (value.Key == "libx264ext")
                        {
                            cfg.encoderlist[value.Key] = String.Format("{0} ({1})", value.Value, GetLocalizedText("lblSoftware"));
                        }

                        if (value.Key.StartsWith("libh264aver"))
                        {
                            continue;
                        }

                        if (value.Key.StartsWith("libh264vceext") || value.Key.StartsWith("libh264vce2ext") || value.Key.StartsWith("libav1vce2ext") || value.Key.StartsWith("libhevcvce2ext"))
                        {
                            if (!_vceAllowed) continue;
                            cfg.encoderlist[value.Key] = String.Format("{0} ({1})", value.Value, GetLocalizedText("lblHardware"));
                        }

                        if (value.Key.StartsWith("libh264nvext") || value.Key.StartsWith("libhevcnvext") || value.Key.StartsWith("libav1nvext"))
                        {
                            if (!_nvAllowed) continue;
                            cfg.encoderlist[value.Key] = String.Format("{0} ({1})", value.Value, GetLocalizedText("lblHardware"));
                        }

                        if (value.Key.StartsWith("libh264qsext") || value.Key.StartsWith("libh264qs2ext") || value.Key.StartsWith("libhevcqs2ext") || value.Key.StartsWith("libav1qs2ext"))
                        {
                            if (!_qsAllowed) continue;
                            cfg.encoderlist[value.Key] = String.Format("{0} ({1})", value.Value, GetLocalizedText("lblHardware"));
                        }
                    }
                }
                cfg.encoder = cboCodecValue;
                // An encoder the page does not offer is replaced by the second entry, or the first
                // when only one exists.
                if (!cfg.encoderlist.ContainsKey(cfg.encoder))
                {
                    cfg.encoder = cfg.encoderlist.ElementAtOrDefault(cfg.encoderlist.Count > 1 ? 1 : 0).Key;
                }


                Decimal outfr;
                Decimal.TryParse(_framerate, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out outfr);
                Utils.WriteToDebugView(String.Format("setWizardConfig: _videoWidth={0}, _videoHeight={1}, framerate={2}", _videoWidth, _videoHeight, outfr), "devdebug");

                if (_videoWidth != 0 || _videoHeight != 0 || outfr != 0)
                {
                    // Example: height 720 and framerate "60" give "720x60". Ids not in formatlist
                    // fall back to "currentStageFormat".
                    cfg.format = String.Format("{0}x{1:0.##}", _videoHeight > 0 ? _videoHeight : videoHeightMixer, !String.IsNullOrEmpty(_framerate) ? Convert.ToDecimal(_framerate) : Convert.ToDecimal(framerateMixer));
                    if (!cfg.formatlist.ContainsKey(cfg.format))
                    {
                        cfg.format = "currentStageFormat";
                    }
                }
                else
                {
                    cfg.format = "currentStageFormat";
                }

                cfg.isStreaming = IsStreaming ? 1 : 0;
                if (null != LastTestResult)
                {
                    // The page gets the measured bitrate minus audio, never below the minimum.
                    cfg.bitrate_threshold = Math.Max(LastTestResult.bitrate - (Int32)kbitAudioRate, cfg.min_bitrate);
                    // The one-argument overload also lowers the stored resfpsindex to the row this
                    // bitrate supports.
                    cfg.recommended_bitrate = getRecommendedBitrate(cfg.bitrate_threshold);
                    var resFps = ResList_Adjusted[LastTestResult.resfpsindex];
                    var videoHeight = resFps[2];
                    var fps = ResListByFps[resFps[0]];
                    cfg.format_threshold = String.Format("{0}x{1:0.##}", videoHeight, fps);

                    // Milliseconds since the Unix epoch, in UTC.
                    cfg.test_timestamp = (Int64)(Utility.DateTimeToUnixTimeStamp(LastTestResult.TestTimeStamp.ToUniversalTime()) * 1000.0);
                }

                cfg.save_video = chkRecordStream.Checked;

                cfg.pagelist = new Dictionary<String, String>();
                cfg.grouplist = new Dictionary<String, String>();
                cfg.eventlist = new Dictionary<String, String>();
                cfg.page_permission = 1;
                cfg.event_permission = 1;
                cfg.group_permission = 1;
                FacebookPermissions permissions = getUserPermissions(out user);
                if (null != permissions)
                {
                    if ((cfg.page_permission = permissions.HasPermissions(postOnPermissions[PostOnEnum.PAGE_WALL]) ? 0 : 1) == 0)
                    {
                        var accounts = user.accounts;
                        if (null != accounts)
                        {
                            var data = accounts.data;
                            if (null != data && data.Count > 0)
                            {
                                cfg.pagelist = data.ToDictionary(k => k.id, v => v.name);
                                var paging = accounts.paging;
                                if (null != paging && !String.IsNullOrEmpty(paging.next))
                                {
                                    // "loadMore" marks that more pages exist; the wizard's
                                    // load-more call removes it before merging.
                                    cfg.pagelist.Add("loadMore", "Load more...");
                                }
                            }
                            else
                            {
                                // A "null" key with empty text tells the page there is nothing to
                                // choose.
                                cfg.pagelist.Add("null", "");
                            }
                        }
                        else
                        {
                            cfg.pagelist.Add("null", "");
                        }
                    }
                    else
                    {
                        cfg.pagelist.Add("null", "");
                    }

                    if (!HidePostOnGroup)
                    {
                        if ((cfg.group_permission = permissions.HasPermissions(postOnPermissions[PostOnEnum.GROUP_WALL]) ? 0 : 1) == 0)
                        {
                            var groups = user.groups;
                            if (null != groups)
                            {
                                var data = groups.data;
                                if (null != data && data.Count > 0)
                                {
                                    cfg.grouplist = data.ToDictionary(k => k.id, v => v.name);
                                    var paging = groups.paging;
                                    if (null != paging && !String.IsNullOrEmpty(paging.next))
                                    {
                                        cfg.grouplist.Add("loadMore", "Load more...");
                                    }
                                }
                                else
                                {
                                    cfg.grouplist.Add("null", "");
                                }
                            }
                            else
                            {
                                cfg.grouplist.Add("null", "");
                            }
                        }
                        else
                        {
                            cfg.grouplist.Add("null", "");
                        }
                    }


                    if (!HidePostOnEvent)
                    {
                        if ((cfg.event_permission = permissions.HasPermissions(postOnPermissions[PostOnEnum.EVENT]) ? 0 : 1) == 0)
                        {
                            var events = user.events;
                            if (null != events)
                            {
                                var data = events.data;
                                if (null != data && data.Count > 0)
                                {
                                    cfg.eventlist = data.ToDictionary(k => k.id, v => v.name);
                                    var paging = events.paging;
                                    if (null != paging && !String.IsNullOrEmpty(paging.next))
                                    {
                                        cfg.eventlist.Add("loadMore", "Load more...");
                                    }
                                }
                                else
                                {
                                    cfg.eventlist.Add("null", "");
                                }
                            }
                            else
                            {
                                cfg.eventlist.Add("null", "");
                            }
                        }
                        else
                        {
                            cfg.eventlist.Add("null", "");
                        }
                    }
                }
                else
                {
                    cfg.pagelist.Add("null", "");
                    if (!HidePostOnGroup)
                    {
                        cfg.grouplist.Add("null", "");
                    }
                    if (!HidePostOnEvent)
                    {
                        cfg.eventlist.Add("null", "");
                    }
                }
            }
            json = JsonSerializer.Serialize(cfg);
            cefWizard.cTrigger("set-config", json, devDebug);
        }

        private Int32 getRecommendedBitrate(Int32 bwtVideoBitrate)
        {
            // Same as the two-argument overload, but it also lowers LastTestResult.resfpsindex to
            // the row found, so LastTestResult must exist.
            int l = 0;
            var ret = getRecommendedBitrate(bwtVideoBitrate, out l);
            LastTestResult.resfpsindex = Math.Min(LastTestResult.resfpsindex, l);
            return ret;
        }

        /// <summary>
        /// Scans rows from highest to lowest. At the first row whose column 3 is reached, the
        /// bitrate is capped to it. At the first row whose column 5 is reached, the bitrate is kept
        /// as is. With no match, index 0 and the unchanged bitrate are returned. Example with the
        /// default factor and 130 audio: 7872 reaches row 6's 6620 and is capped there. 2872 misses
        /// row 6 but reaches row 5's floor of 2870, so it stays 2872 at index 5.
        /// </summary>
        private Int32 getRecommendedBitrate(Int32 bwtVideoBitrate, out Int32 resFpsIndex)
        {
            var ret = bwtVideoBitrate;
            resFpsIndex = 0;

            for (var t = ResList_Adjusted.Count - 1; t >= 0; --t)
            {
                var value = ResList_Adjusted[t];
                if (ret >= value[3])
                {
                    ret = value[3];
                    resFpsIndex = t;
                    break;
                }
                else if (ret >= value[5])
                {
                    resFpsIndex = t;
                    break;
                }
                else
                {
                    continue;
                }
            }
            Utils.WriteToDebugView(String.Format("bwtVideoBitrate={0}, recommended={1}, resFpsIndex={2}", bwtVideoBitrate, ret, resFpsIndex), "devdebug");
            return ret;
        }

        /// <summary>
        /// Walks down from resFpsIndex and estimates CPU load as total + (width * height * fps /
        /// CpuTestBaseFactor) * encoding. Example with the default divisor: 1280*720*30 / 15552000
        /// ≈ 1.78, so total 20 and encoding 15 give about 46.7, under the default threshold of 60.
        /// Software encoding is taken when no alternative is recommended and the load fits.
        /// Otherwise any other encoder is taken when more than one codec exists. If no row breaks
        /// the loop, the input index is kept.
        /// </summary>
        private Int32 getRecommendedResolutionFps(CpuTestResult cpuTestResult, Int32 resFpsIndex, out String encoder)
        {
            encoder = null;
            for (var t = resFpsIndex; t >= 0; --t)
            {
                var value = ResList_Adjusted[t];
                var fpsIndex = value[0];
                var videoWidth = value[1];
                var videoHeight = value[2];
                var fps = ResListByFps[fpsIndex];
                var cpuTotalPercent = null == cpuTestResult ? 0 : cpuTestResult.total + (Single)((decimal)(videoWidth * videoHeight) * fps / CpuTestBaseFactor) * cpuTestResult.encoding;

                var newEncoder = checkOtherVideoEncoders(true);
                if (String.IsNullOrEmpty(newEncoder) && cpuTotalPercent <= CpuTestThreshold)
                {
                    //auto pick x264ext if other encoders are not capable
                    encoder = "libx264ext";
                    resFpsIndex = t;
                    break;
                }
                else if (VideoCodecs.Count > 1)
                {
                    encoder = String.IsNullOrEmpty(newEncoder) ? checkOtherVideoEncoders(false) : newEncoder;
                    resFpsIndex = t;
                    break;
                }
            }

            // With no choice made, the software encoder is the default.
            if (String.IsNullOrEmpty(encoder))
            {
                encoder = "libx264ext";
            }

            Utils.WriteToDebugView(String.Format("resFpsIndex={0}, encoder={1}", resFpsIndex, encoder), "devdebug");
            return resFpsIndex;
        }

        /// <summary>
        /// Returns the first non-x264 codec in VideoCodecs order. When getRecommendedOnly is set,
        /// it accepts only an H.264 NVENC codec that IsNvencCodecRecommended approves. With one
        /// codec or no match it returns null.
        /// </summary>
        private String checkOtherVideoEncoders(Boolean getRecommendedOnly)
        {
            String encoder = null;
            if (VideoCodecs.Count > 1)
            {
                foreach (var value in VideoCodecs)
                {
                    if (!value.Key.StartsWith("libx264ext"))
                    {
                        if (getRecommendedOnly)
                        {
                            if (value.Key.StartsWith("libh264nvext") && IsNvencCodecRecommended(value.Key, value.Value))
                            {
                                encoder = value.Key;
                            }
                        }
                        else
                        {
                            encoder = value.Key;
                        }
                    }

                    if (!String.IsNullOrEmpty(encoder))
                    {
                        break;
                    }
                }
            }
            return encoder;
        }

        private Dictionary<String, String> getFormatList()
        {
            var formatList = new Dictionary<String, String>();
            // Lists rows from highest to lowest, for example row 6 as "1080x60" → "1080p @ 60
            // fps", and adds the stage format entry last.
            for (var t = ResList_Adjusted.Count - 1; t >= 0; --t)
            {
                var value = ResList_Adjusted[t];
                var fpsIndex = value[0];
                var videoHeight = value[2];
                var fps = ResListByFps[fpsIndex];
                var formatId = String.Format("{0}x{1:0.##}", videoHeight, fps);
                var formatValue = String.Format("{0}p @ {1:0.##} fps", videoHeight, fps);
                formatList[formatId] = formatValue;
            }
            formatList["currentStageFormat"] = GetLocalizedText("msgCurrentStageFormat");
            return formatList;
        }

        private JavaScriptSerializer JsonSerializer
        {
            get
            {
                return jsonSerializer ?? (jsonSerializer = new JavaScriptSerializer());
            }
        }

        /// <summary>
        /// Dispatches calls from the wizard page by name; calls arriving while the wizard is
        /// closing are ignored. Handlers that copy the page's query string into WizardConfig do so
        /// first and then apply it to the controls on the UI thread.
        /// </summary>
        private void cefWizard_ProcessJSCall(String methodName, String callback, String param)
        {
            if (cefWizard.IsClosingAndSkipCefCallsOnClosing)
            {
                return;
            }

            if (methodName == "advanced-settings-clicked")
            {
                setUiToWizardConfig(param);

                // Switching to advanced settings cancels any pending start-on-save from the
                // wizard.
                StartStreamOnSave = false;

                Utility.InvokeIfRequired(this, () =>
                {
                    if (rbAuthToken.Checked)
                    {
                        setWizardConfigToControls();
                    }
                    else
                    {
                        grpChannelCustom.BringToFront();
                    }
                    cefWizard.Hide();
                });
            }
            else if (methodName == "login-button-clicked" || methodName == "switch-account")
            {
                if (DoAuth(null))
                {
                    rbAuthToken.Checked = true;
                    // Checks the field, not the property, so a result that was only stored but
                    // never loaded here still triggers a test.
                    if (lastTestResult == null)
                    {
                        doTestsInWizard();
                    }
                    else
                    {
                        if (setRecommendedValuesOnLogin)
                        {
                            SetRecommendedValues();
                        }
                        setWizardConfig();
                    }
                }
            }
            else if (methodName == "remove-authorization")
            {
                setRecommendedValuesOnLogin = false;
                Deauthorize();
                if (oauth.HasSavedAuthorization)
                {
                    if (lastTestResult == null)
                    {
                        doTestsInWizard();
                    }
                    else
                    {
                        setWizardConfig();
                    }
                }
                else
                {
                    setWizardConfig("login");
                }
            }
            else if (methodName == "get-config")
            {
                if (isHandlingJsButtonClick)
                {
                    return;
                }
                isHandlingJsButtonClick = true;

                try
                {
                    setUiToWizardConfig(param);
                    Utility.InvokeIfRequired(this, setWizardConfigToControls);
                    // Tests run without resetting progress first, using the values just copied
                    // from the page.
                    doTestsInWizard(false);
                }
                finally
                {
                    isHandlingJsButtonClick = false;
                }
            }
            else if (methodName == "start-streaming-clicked")
            {
                if (isHandlingJsButtonClick)
                {
                    return;
                }
                isHandlingJsButtonClick = true;

                try
                {
                    setUiToWizardConfig(param);
                    Utility.InvokeIfRequired(this, setWizardConfigToControls);
                    // Setting the flag before clicking OK makes the save start the stream.
                    StartStreamOnSave = true;
                    Utility.InvokeIfRequired(this, () => btnOK.PerformClick());
                }
                finally
                {
                    isHandlingJsButtonClick = false;
                }
            }
            else if (methodName == "save-button-clicked")
            {
                if (isHandlingJsButtonClick)
                {
                    return;
                }
                isHandlingJsButtonClick = true;

                try
                {
                    setUiToWizardConfig(param);
                    Utility.InvokeIfRequired(this, () =>
                    {
                        setWizardConfigToControls();
                        btnOK.PerformClick();
                    });
                }
                finally
                {
                    isHandlingJsButtonClick = false;
                }
            }
            else if (methodName == "facebook-load-more-accounts-clicked")
            {
                String postOn;
                // The target defaults to "page"; only pages fetch more entries here. The
                // "loadMore" marker is removed, the new pages are merged, and the first fetched
                // page is selected.
                if (!Utils.SplitQueryString(param).TryGetValue("post_to", out postOn))
                {
                    postOn = "page";
                }
                if (postOn == "page")
                {
                    FacebookAccounts accounts = oauth.FetchNextAccounts(null);
                    if (null != accounts)
                    {
                        WizardConfig.pagelist.Remove("loadMore");
                        Utility.AddRange(WizardConfig.pagelist,
                            accounts.data.ToDictionary(k => k.id, v => v.name)
                        );
                        WizardConfig.post_as = accounts.data[0].id;
                    }
                }
                this.WizardConfig.post_to = postOn;

                // The field postOn is recomputed from the page's choice before the config is sent
                // back.
                this.postOn = this.WizardConfig.GetPostOnValue();
                setWizardConfig();
            }
            else if (methodName == "get-group-permission")
            {
                // After a successful scoped login, the post-as list is rebuilt from the current
                // combo, then tests run or the config is refreshed.
                if (DoAuthForScopes(PostOnEnum.GROUP_WALL))
                {
                    FillPostAsList(cboStreamChannel, false);
                    if (lastTestResult == null)
                    {
                        doTestsInWizard();
                    }
                    else
                    {
                        setWizardConfig();
                    }
                }
            }
            else if (methodName == "get-page-permission")
            {
                if (DoAuthForScopes(PostOnEnum.PAGE_WALL))
                {
                    FillPostAsList(cboStreamChannel, false);
                    if (lastTestResult == null)
                    {
                        doTestsInWizard();
                    }
                    else
                    {
                        setWizardConfig();
                    }
                }
            }
            else
            {
                cefWizard.HandleCommonJsMethods(methodName, param);
            }
        }

        public override Boolean ValidateAndSave(Boolean isBwTesting, Boolean isClosing = false)
        {
            var result = base.ValidateAndSave(isBwTesting, isClosing);
            // Only a successful save on close records the view mode and the credential mode for
            // the next opening.
            if (result & isClosing)
            {
                View = cefWizard.Visible ? ViewMode.Wizard : ViewMode.Advanced;

                UseStreamKeyAuth = rbAuthStreamKey.Checked;
            }
            return result;
        }

        /// <summary>
        /// Copies WizardConfig onto the advanced controls. This covers the target, post-as entry,
        /// format, encoder, bitrate and recording flag. The post-as list is regenerated when its
        /// entry count differs from the wizard's list for that target.
        /// </summary>
        private void setWizardConfigToControls()
        {
            var wizardConfig = this.WizardConfig;

            PostOnEnum postOn = wizardConfig.GetPostOnValue();
            cboLiveVideoPostOn.SelectedValue = postOn;

            String postAs = wizardConfig.GetPostAsValue(this.oauth.CurrentUser == null ? null : oauth.CurrentUser.id, postOn);

            if (postOn == PostOnEnum.PAGE_WALL || postOn == PostOnEnum.GROUP_WALL || postOn == PostOnEnum.EVENT)
            {
                var bs = (BindingSource)cboStreamChannel.DataSource;
                if (null != bs)
                {
                    var dic = (Dictionary<String, String>)bs.DataSource;
                    if (null != dic)
                    {
                        var accountCount = postOn == PostOnEnum.PAGE_WALL ? wizardConfig.pagelist.Count : postOn == PostOnEnum.GROUP_WALL ? wizardConfig.grouplist.Count : wizardConfig.eventlist.Count;
                        if (dic.Count != accountCount)
                        {
                            Dictionary<String, String> list;
                            String postAs2;
                            GeneratePostOptionsList(out list, postAs, out postAs2);
                            BindList(cboStreamChannel, list, postAs2);
                        }
                    }
                }
            }

            cboStreamChannel.SelectedValue = postAs;

            // Unknown or stage formats yield 0 sizes and null frame rate, which shows as
            // "Current".
            getFormat(wizardConfig.format, out _videoWidth, out _videoHeight, out _framerate);
            lblNVResolution.Text = GetResolutionsText(_videoWidth, _videoHeight);
            lblNVFPS.Text = String.IsNullOrEmpty(_framerate) ? "Current" : _framerate;

            if (!String.IsNullOrEmpty(wizardConfig.encoder))
            {
                cboCodecValue = wizardConfig.encoder;
            }
            numMaxBitrate2.SetValueSafe(wizardConfig.bitrate);
            chkRecordStream.Checked = wizardConfig.save_video;
        }

        /// <summary>
        /// Reads post_to, post_as, format, encoder, bitrate and save_video from the page's query
        /// string. The encoder is unescaped, an unparsable bitrate becomes 0, and only "1" enables
        /// recording.
        /// </summary>
        private void setUiToWizardConfig(String param)
        {
            var qs = Utils.SplitQueryString(param);
            WizardConfig.post_to = qs["post_to"];
            WizardConfig.post_as = qs["post_as"];
            WizardConfig.format = qs["format"];
            WizardConfig.encoder = BriviRa.Quamelix.AddinFramework.Utils.SafeUnescapeDataString(qs["encoder"]);
            Int32 bitrate;
            Int32.TryParse(qs["bitrate"], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out bitrate);
            WizardConfig.bitrate = bitrate;
            WizardConfig.save_video = qs["save_video"] == "1";
        }

        /// <summary>
        /// Sends the language file for the current culture to the page, escaping every value for
        /// the query string.
        /// </summary>
        private void cefWizard_LoadEnd(Overlay o, String url)
        {
            var mixer_lang_file = @"facebook_live_properties_chrome";
            var culture = QuameLix.Localization.Localize.Localizer.CultureJS;
            var data = (string)Host.CallFunction2("getlanguage", mixer_lang_file, culture);
            cefWizard.ProcessJSCallback("set-language-file", String.Format("value={0}&name={1}&code={2}", Utils.SafeEscapeDataString(data), Utils.SafeEscapeDataString(mixer_lang_file), Utils.SafeEscapeDataString(culture)),
                devDebug);
        }

        #endregion

        #region
        private ViewMode View
        {
            get
            {
                if (!viewMode.HasValue)
                {
                    viewMode = (ViewMode)GetProfileData<Int32>(ProfileId2, ProfileDataNames.ViewMode);
                }
                return viewMode.Value;
            }
            // Profile data is written only when the value changes; the cache is always updated.
            set
            {
                if (!viewMode.HasValue || viewMode.Value != value)
                {
                    SetProfileData(ProfileId2, ProfileDataNames.ViewMode, (Int32)value);
                }
                viewMode = value;
            }
        }
        #endregion

        /// <summary>
        /// Overlays a centered loading image that fills the parent. The constructor shows it, and
        /// Dispose removes it and frees it, so it is meant for a using block as in SetChannelToUi.
        /// </summary>
        internal class LoadingPanel : IDisposable
        {
            private Form Parent;
            private PictureBox _loadingIndicator;

            private PictureBox LoadingIndicator
            {
                get
                {
                    if (_loadingIndicator == null)
                    {
                        _loadingIndicator = new PictureBox
                        {
                            BackColor = Parent.BackColor,
                            Image = BriviRa.Quamelix.AddinFramework.Properties.Resources.download,
                            SizeMode = PictureBoxSizeMode.CenterImage,
                            Dock = DockStyle.Fill
                        };
                    }
                    return _loadingIndicator;
                }
            }

            public LoadingPanel(Form parent)
            {
                Parent = parent;
                Parent.SuspendLayout();
                Parent.Controls.Add(LoadingIndicator);
                Parent.ResumeLayout();
                ShowLoadingIndicator();
            }

            protected virtual void ShowLoadingIndicator()
            {
                LoadingIndicator.BringToFront();
                LoadingIndicator.Show();
            }

            protected virtual void HideLoadingIndicator()
            {
                LoadingIndicator.Hide();
            }

            public void Dispose()
            {
                // Hides, detaches and disposes the indicator and its image; the instance cannot be
                // shown again afterwards.
                HideLoadingIndicator();
                Parent.SuspendLayout();
                LoadingIndicator.Image.Dispose();
                LoadingIndicator.Image = null;
                Parent.Controls.Remove(LoadingIndicator);
                Parent.ResumeLayout();
                LoadingIndicator.Dispose();
            }
        }
    }
}
