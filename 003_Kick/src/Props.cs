/*
 * Channel properties form for Kick, built on the framework's generic channel form and adjusted
 * through overrides. Construction reads config flags once per process (VBR support, H.264-only
 * codecs, bitrate cap and resolution cap), trims rate modes and low audio formats, and ties an
 * Auth helper to the Channel. When settings are shown, SetChannelToUi checks or refreshes the
 * token and the signed-in user before filling the controls. On save, OnBeforeValidate copies the
 * chosen stream channel into RtmpUrl and StreamName and enforces the resolution cap, and
 * OnAfterValidate clears the password placeholder it set. CreateStreamMonitor builds a single
 * StreamMonitor per form, and only for an authorized, matching user.
 */
namespace Kick
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Globalization;
	using System.Linq;
	using System.Reflection;
	using System.Text.RegularExpressions;
	using System.Windows.Forms;
	using ApiBase;
	using Properties;
	using BriviRa.StreamingSdk;
	using BriviRa.Quamelix.AddinFramework;
	using BriviRa.Quamelix.AddinFramework.Classes;
	using Channel = BriviRa.Quamelix.AddinFramework.Channel;
	using QuameLix.ControlLibrary;
	using QuameLix.ControlLibrary.Extensions;
	using Api = ApiBase.Kick;

	/// <summary>
	/// Class that shows up when add a new Kick channel or edit an existing Kick channel.
	/// </summary>
	public sealed partial class Props : ChannelPropsForm1
	{
		#region Fields

		/// <summary>
		/// The service name that will appear in XSplit on the menu that 
		/// launches the Kick properties form
		/// </summary>
		public static string MenuName = "Kick";

		/// <summary>
		/// The name that this service will be reffered to throughout XSplit
		/// </summary>
		public static string ServiceName = "Kick";

		/// <summary>
		/// The icon in 16x16 pixels 32-bit ARGB that this service will be 
		/// reffered to throughout XSplit.
		/// </summary>
		public static Bitmap ServiceIcon = Resources.icon_16x16;

		/// <summary>
		/// Service Id of Kick - fixed and recognized by XSplit to identify this service
		/// </summary>
		private Guid serviceId = new Guid("32C47ECE-C0B5-4402-8CC6-490141EBA8AB");

		#endregion

		#region Properties

		/// <summary>
		/// GUID of the Kick service - identifies to XSplit this service
		/// </summary>
		public override Guid _serviceId
		{
			get { return serviceId; }
		}

		/// <summary>
		/// Don't re-position the channel controls if the RequiresLoginProperty is set to true
		/// </summary>
		protected override bool SkipRepositionForRequiresLoginProperty
		{
			get { return true; }
		}

		#endregion

		#region Constructor

		/// <summary>
		/// Called by the XSplit application against this.ServiceId to test for
		/// supported features of the plugin.
		/// </summary>
		public Props()
		{
			// InitializeComponent runs first so that cboMode and cboCodec exist before the VBR
			// handling below changes them.
			InitializeComponent();

			this._serviceName = ServiceName;

			// In the designer the remaining steps would need runtime config and the host, so
			// construction stops here.
			if (this.DesignMode)
				return;

			ShowLoadingIndicator();
            // Without VBR support the VBR entry is removed, and the base codec handler is swapped
            // for the override below so cboMode is re-enabled only when choices remain.
            if (!isVbrSupported)
            {
                cboMode.Items.Remove("VBR");
	            cboCodec.SelectedIndexChanged -= base.cboCodec_SelectedIndexChanged;
				cboCodec.SelectedIndexChanged += this.cboCodec_SelectedIndexChanged;
            }

            // A form created without a channel starts from ChannelDefaultsInt.Clone(), whose CBR
            // value has already been remapped by ChannelDefaults2 when VBR is off.
            if (this.Channel == null)
				this.Channel = this.ChannelDefaultsInt.Clone();

			// The same Auth object is stored both as the base form's _oAuth and as auth; Dispose
			// checks _oAuth to decide whether to dispose it.
			this._oAuth = this.auth = new Auth(this);
			if (this.auth.Channel == null)
				this.auth.Channel = Channel;
		}

        private static bool isVbrSupported
        {
	        get
	        {
		        // The CheckConfig result is cached in the static nullable, so every later form
		        // reuses the first value read in the process.
		        if (!_isVbrSupported.HasValue) {
					_isVbrSupported = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.CheckConfig("KICKSUPPORTVBR", "kicksupportvbr", false);
		        }
		        return _isVbrSupported.Value;
			}
        }

        /// <summary>
        /// Runs the base handler first, then enables cboMode only when it holds more than one item;
        /// with a single mode left it stays disabled.
        /// </summary>
        private void cboCodec_SelectedIndexChanged(object sender, EventArgs e)
        {
	        base.cboCodec_SelectedIndexChanged(sender, e);
	        if (!isVbrSupported) {
		        cboMode.Enabled = cboMode.Items.Count > 1;
	        }
        }

        /// <summary>
		/// Constructor used to create a new instance of this class.
		/// </summary>
		/// <param name="args">
		/// The current private channel and its settings.
		/// </param>
		public Props(ChannelPropsArgs args) : this()
		{
			// The parameterless constructor has already run, so auth exists and can be given the
			// supplied channel.
			if (args != null)
			{
				this.isAdding = args.ShowWizardOnLoad;
				this.Host = args.AddinHost;

				Channel channel = args.Channel;
				if (channel != null)
				{
					this.auth.Channel = this.Channel = channel;
				}

				// With VBR off, a loaded channel whose CBR is "0" is moved to "2", the same remap
				// ChannelDefaults2 applies to defaults.
				if (!isVbrSupported)
				{
					if (this.Channel.CBR == "0") {
						this.Channel.CBR = "2";
					}
				}

				// Each debug flag is on only when its property is exactly 1.
				this.devDebug = args.GetIntegerProperty("devDebug") == 1;
				this.pvDebug = args.GetIntegerProperty("pvDebug") == 1;
			}

			postInit();
		}

		/// <summary>
		/// Call this method last after all childs constructors has been called and all derived classes assignments has been made.
		/// </summary>
		private void postInit()
		{
			// For some reason the upstreaming API rejects some audio settings
			// so lets remove all the lower bitrates.
			for (Int32 iFormat = this.AudioFormatsEx.Count - 1;
				iFormat >= 0;
				iFormat--)
			{
				// Walking backward lets entries be removed without shifting the positions still to
				// visit; keys starting with "0|" or "1|" are dropped, so "1|..." goes while
				// "2|..." stays.
				KeyValuePair<String, String> format = this.AudioFormatsEx.ElementAt(iFormat);
				if (Regex.IsMatch(format.Key, @"^[01]\|"))
					this.AudioFormatsEx.Remove(format.Key);
			}

			// Entries keyed 0 and 1 are removed from AudioBitrates as well.
			this.AudioBitrates.Remove(0);
			this.AudioBitrates.Remove(1);
		}

		/// <summary>
		/// Only use the NVIDIA or Intel Quick Sync Video graphics cards if they
		/// support x264 or h264 which Kick only allows, and also AMD's standard H264 codec.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		protected override bool OnBeforeAddEachVideoCodec(string key, string value)
		{
			// Called once per codec: with the H.264-only flag off every codec passes; with it on
			// only keys starting with a listed prefix pass, so "libx264ext..." is kept and any
			// other prefix is skipped.
			return !useH264VideoCodecsOnly ||		// Allow all video codecs (normal behavior) OR
					key.StartsWith("libh264aver") ||
					key.StartsWith("libh264nvext") ||
					key.StartsWith("libh264qs2ext") ||
					key.StartsWith("libh264qsext") ||
					key.StartsWith("libh264vce2ext") ||
					key.StartsWith("libh264vceext") ||
					key.StartsWith("libx264ext");
		}

        private static bool useH264VideoCodecsOnly
        {
	        get
	        {
	            // Read once and cached for the process, in the same way as isVbrSupported.
	            if (!_useH264VideoCodecsOnly.HasValue) {
					_useH264VideoCodecsOnly = StaticClass.CheckConfig("KICKUSEH264VIDEOCODECSONLY", "kickuseh264videocodecsonly", true);
	            }
	            return _useH264VideoCodecsOnly.Value;
	        }
        }

		/// <summary>
		/// Both default bitrate getters yield to MaxBitrateUpperLimit when it is positive, so a cap
		/// of 8000 returns 8000; zero or less falls back to the base value, and the setters always
		/// pass straight through.
		/// </summary>
		protected override Int32 DefaultHighestBitrate
		{
			get { return MaxBitrateUpperLimit <= 0 ? base.DefaultHighestBitrate : MaxBitrateUpperLimit; }
			set { base.DefaultHighestBitrate = value; }
		}

		protected override Int32 DefaultMaxBitrate
		{
			get { return MaxBitrateUpperLimit <= 0 ? base.DefaultMaxBitrate : MaxBitrateUpperLimit; }
			set { base.DefaultMaxBitrate = value; }
		}

		internal static Int32 MaxBitrateUpperLimit
		{
			get
			{
				// CheckConfig receives 8000 and 0 after the key names; its result is cached, and
				// OnLoad and the default properties treat any value of zero or less as no cap.
				if (!_maxBitrateUpperLimit.HasValue) {
					_maxBitrateUpperLimit = StaticClass.CheckConfig("KICKMAXBITRATEUPPERLIMIT", "kickmaxbitrateupperlimit", 8000, 0);
				}
				return _maxBitrateUpperLimit.Value;
			}
		}

		/// <summary>
		/// If the hint can be displayed, display it.
		/// </summary>
		/// <param name="e">A <see cref="EventArgs"/> that contains the event data.</param>
		/// <remarks>This override must call the OnLoad method of the base class.</remarks>
		protected override void OnLoad(EventArgs e)
		{
			if (this.DesignMode)
				return;

			// programmaticChange is raised for the whole load and restored to its previous value
			// at the end, so a caller that had already set it keeps it set.
			Boolean backup = this.programmaticChange;
			if (!backup)
				this.programmaticChange = true;

	        // Both bitrate boxes get the cap as their Maximum before base.OnLoad runs, but only
	        // when a positive cap is configured.
	        if (MaxBitrateUpperLimit > 0)
				numMaxBitrate.Maximum = numMaxBitrate2.Maximum = MaxBitrateUpperLimit;

			base.OnLoad(e);

			// Setup LinkColors.
			LinkColors = new LinkColors() {
				ActiveLinkColor = Color.SteelBlue,
				LinkColor = Color.SteelBlue,
				DisabledLinkColor = Color.CornflowerBlue,
				VisitedLinkColor = Color.LightSteelBlue,
			};

			// Hides the indicator shown in the constructor once base loading is done.
			HideLoadingIndicator();

			this.programmaticChange = backup;
		}

		/// <summary>
		/// Validates information before anything is saved.
		/// </summary>
		/// <param name="isBwTesting"></param>
		/// <returns></returns>
		protected override Boolean OnBeforeValidate(Boolean isBwTesting)
		{
			txtPassword.Text = "0";		// Workaround to force XSplit to not ask for stream key a second time by enabling the validation
			// The selected value holds the RTMP URL and, after a "|", the stream name; a null or
			// empty selection blocks the save with an error.
			Object selectedStreamChannel = cboStreamChannel.SelectedValue;
			String streamChannelValue = selectedStreamChannel == null ? null : selectedStreamChannel.ToString();
			if (String.IsNullOrEmpty(streamChannelValue))
			{
				ShowError(null, String.Format(this.GetLocalizedText("StreamChannelIsEmpty"), MenuName),
				Text, MessageBoxButtons.OK, null, MessageBoxIcon.Exclamation);
				return false;
			} else { 
				// Splitting keeps empty parts, so "A|B" gives RtmpUrl A and StreamName B, while a
				// value without "|" sets only RtmpUrl and leaves StreamName unchanged.
				string[] linkValues = streamChannelValue.Split(new[] { "|" }, StringSplitOptions.None);
				Channel.RtmpUrl = linkValues[0];
				if (linkValues.Length > 1)
					Channel.StreamName = linkValues[1];
			}

			// Pixel counts are compared, not sides: 2560x1440 is 3,686,400 pixels, above the
			// 2,073,600 of a 1920,1080 cap, so the user is asked and OK clamps the output to the
			// cap. Reading MaxStreamableResolution first also fills the width and height used in
			// the message; an unparsed cap is Int32.MaxValue and never triggers.
			if (_videoHeight * _videoWidth > MaxStreamableResolution)
			{
				var message = string.Format(
					GetLocalizedText("msgOutputResolutionIsHigherThanSupported"),
					string.Format("{0} x {1}", _videoWidth, _videoHeight),
					string.Format("{0} x {1}", MaxStreamableResolutionWidth, MaxStreamableResolutionHeight));
				var title = Text;

				if (ShowError(
						null,
						message,
						title,
						MessageBoxButtons.OKCancel,
						null,
						MessageBoxIcon.Question) == DialogResult.Cancel)
					return false;

				_videoWidth = MaxStreamableResolutionWidth;
				_videoHeight = MaxStreamableResolutionHeight;
			}

			// With no output size set, the host's "resolution" property, read as "width,height",
			// is checked against the cap instead.
			if (_videoHeight == 0 && _videoWidth == 0)
			{
				string[] dim = Host.GetProperty("resolution").Split(new char[] { ',' });
				int w = Convert.ToInt32(dim[0]);
				int h = Convert.ToInt32(dim[1]);
				if (w * h > MaxStreamableResolution)
				{
					// IsStreaming property return false if being previewed
					if (Convert.ToBoolean(Host.GetProperty("isstreaming")))
					{
						// While streaming, OK only clamps this channel's output size and leaves
						// the host resolution alone.
						var message = string.Format(
							GetLocalizedText("msgStageResolutionIsHigherThanSupported1"),
							string.Format("{0} x {1}", w, h),
							string.Format("{0} x {1}", MaxStreamableResolutionWidth, MaxStreamableResolutionHeight));
						var title = Text;

						if (ShowError(
								null,
								message,
								title,
								MessageBoxButtons.OKCancel,
								null,
								MessageBoxIcon.Question) == DialogResult.Cancel)
							return false;

						_videoWidth = MaxStreamableResolutionWidth;
						_videoHeight = MaxStreamableResolutionHeight;
					}
					else
					{
                        // When not streaming, OK asks the host through "setresolution" to switch
                        // to the cap size instead of clamping the output.
                        var message = string.Format(
							GetLocalizedText("msgStageResolutionIsHigherThanSupported"),
							string.Format("{0} x {1}", w, h),
							string.Format("{0} x {1}", MaxStreamableResolutionWidth, MaxStreamableResolutionHeight));
						var title = Text;

                        if (ShowError(
								null,
								message,
								title,
								MessageBoxButtons.OKCancel,
								null,
								MessageBoxIcon.Question) == DialogResult.Cancel)
                            return false;

                        // Callback to XSplit's SDK to specify that this can stream higher resolutions into Kick.
						Host.CallFunction2("setresolution",
							String.Format("{0},{1}", MaxStreamableResolutionWidth, MaxStreamableResolutionHeight));
					}
				}
			}

			// Every custom check passed or was accepted, so the base validation decides the final
			// result.
			return base.OnBeforeValidate(isBwTesting);
		}

		/// <summary>
		/// Gets the maximum supported streaming resolution qualities; otherwise, any value less than 1 if unknown.
		/// </summary>
		internal static Int32 MaxStreamableResolution
		{
			get
			{
				if (!_maxStreamableResolution.HasValue)
				{
					// The value is split into at most two tokens on comma, 'x', '|' or space, so
					// "1920x1080" and "1920,1080" both parse; an empty value, fewer than two
					// tokens or a non-integer token makes the cap Int32.MaxValue, meaning no
					// limit.
					var value = StaticClass.CheckConfig("KICKMAXSTREAMABLERESOLUTION", "kickmaxstreamableresolution", "1920,1080");
					if (String.IsNullOrEmpty(value))
					{
						_maxStreamableResolution = Int32.MaxValue;
					}
					else
					{
						var tokens = value.Split(new[] { ',', 'x', '|', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
						if (tokens.Length < 2)
						{
							_maxStreamableResolution = Int32.MaxValue;
						}
						else if (!Int32.TryParse(tokens[0], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out MaxStreamableResolutionWidth) ||
							!Int32.TryParse(tokens[1], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out MaxStreamableResolutionHeight))
						{
							_maxStreamableResolution = Int32.MaxValue;
						}
						else
						{
							// For example, 1920 and 1080 give 2,073,600, and the width and height
							// stay in the static fields for messages and setresolution.
							_maxStreamableResolution = MaxStreamableResolutionWidth * MaxStreamableResolutionHeight;
						}
					}
				}
				return _maxStreamableResolution.Value;
			}
		}

		/// <summary>
		/// Validates information after everything is saved. The validation will not be complete if <paramref name="isBwTesting"/> parameter is true.
		/// </summary>
		/// <param name="isBwTesting"></param>
		/// <returns></returns>
		protected override Boolean OnAfterValidate(Boolean isBwTesting)
		{
			txtPassword.Text = "";	// And set this back to blank so that when they reopen the properties window the validation does not fail
			return base.OnAfterValidate(isBwTesting);
		}

		/// <summary>
		/// Set a Channel's data members from the Form's text boxes and check boxes.
		/// </summary>
		protected override void SetChannelFromUi()
		{
			// The base fills Channel first; a non-empty Link is then split on "|" the same way as
			// the stream channel selection in OnBeforeValidate.
			base.SetChannelFromUi();

			if (!String.IsNullOrEmpty(Channel.Link))
			{
				string[] linkValues = Channel.Link.Split(new string[] { "|" }, StringSplitOptions.None);
				Channel.RtmpUrl = linkValues[0];
				if (linkValues.Length > 1)
					Channel.StreamName = linkValues[1];
			}
				
		}

		/// <summary>
		/// Gets whether or not the audio bitrates are shown in kilobits or bits per second.
		/// If enabled, this property will show audio bitrates as kilobits per second otherwise they will be shown as bits per second. 
		/// </summary>
		protected override Boolean UseKbitAudioRate
		{
			get { return true; }
		}

		/// <summary>
		/// Dictionary containing supported mapping between text and value.
		/// The text is the value that will be displayed to the user via the combo box, while the value will be the actual value that will be returned by the combo box and stored in the Channel.
		/// </summary>
		internal Dictionary<String, String> AudioFormatsExInt
		{
			get { return this.AudioFormatsEx; }
		}

		private bool isNvenc => isNV || isNV2 || isNVHevc;

		internal Channel ChannelDefaultsInt => this.ChannelDefaults2;

		/// <summary>
		/// Every read of the defaults with VBR off turns CBR "0" into "2", matching the remap
		/// applied to loaded channels in the constructor.
		/// </summary>
		protected override Channel ChannelDefaults2
		{
			get
			{
				Channel cd = base.ChannelDefaults2;
				if (!isVbrSupported)
				{
					if (cd.CBR == "0") {
						cd.CBR = "2";
					}
				}
				return cd;
			}
			set => base.ChannelDefaults2 = value; 
		}

		internal Boolean AudioBitratesContainsKey(Int32 iaf)
		{
			return AudioBitrates.ContainsKey(iaf);
		}

		/// <summary>
		/// Indexes AudioBitrates by iaf without checking the key; AudioBitratesContainsKey is the
		/// check for that.
		/// </summary>
		internal Boolean AudioBitratesContains(Int32 iaf, Int32 iabr)
		{
			return AudioBitrates[iaf].Contains(iabr);
		}
		#endregion

		/// <summary>
		/// Shows an error and sets the DialogResult to Abort upon OK.
		/// This makes sure that the dialog is displayed in the correct thread.
		/// </summary>
		/// <param name="message">The message to report.</param>
		internal void ShowError(string message)
		{
			// Passing this as owner goes through the overload below, which falls back to the
			// active form when this form is hidden or disabled.
			ShowError(this, message);
		}

		/// <summary>
		/// Shows an error and sets the DialogResult to Abort upon OK.
		/// This makes sure that the dialog is displayed in the correct thread.
		/// </summary>
		/// <param name="owner">Owner form to display the dialog.</param>
		/// <param name="message">The message to report.</param>
		/// <param name="title">Dialog title. If not speficied, Text of this form is used.</param>
		/// <param name="icon">Dialog icon.</param>
		/// <param name="checkPort443">Whether port 443 has to be checked before the dialog is shown.</param>
		internal void ShowError(Form owner, string message, string title = null, MessageBoxIcon? icon = null, bool checkPort443 = false)
		{
			// The dialog goes through BeginInvokeIfRequired, so this overload returns no result;
			// when requested, a failed port 443 check skips the dialog.
			this.BeginInvokeIfRequired(() =>
			{
				if (checkPort443 && !CheckPort443(true))
					return;

				Form parent = owner == null || !owner.Visible || !owner.Enabled ? Form.ActiveForm : owner;
				// A null title becomes this form's Text before the overload that shows the box is
				// called.
				ShowError(parent, message, title ?? this.Text, null, null, icon);
			});
		}

		/// <summary>
		/// Blocks through InvokeIfRequired and returns the chosen button, or DialogResult.None if
		/// the call never sets it; OnBeforeValidate uses it to detect Cancel.
		/// </summary>
		internal DialogResult ShowError(IWin32Window owner, string message, string title, MessageBoxButtons? mbb = null, string otherButtons = null, MessageBoxIcon? mbi = null, DialogResult? closeButtonResult = null, string otherParams = null)
		{
			DialogResult dr = DialogResult.None;
			string sresult = null;
			this.InvokeIfRequired(() => dr = frmMessageBox.Show((short)1, owner, message, title, otherParams, mbb, otherButtons, mbi, null, true, null, null, ref sresult, closeButtonResult));
			return dr;
		}

		#region AUTH

		private void btnAuthorize_Click(object sender, EventArgs e)
		{
			// ToggleAuthorization signs in or out; the resulting Username is stored on the
			// channel, then the UI refresh also calls FetchChannels2.
			auth.ToggleAuthorization(this);
			Channel.Username = auth.Username;
			refreshUIAuthorizedState();
		}

		private void refreshUIAuthorizedState()
		{
			// The form shows as authorized only with both a token and a non-empty name; otherwise
			// the username box shows a prompt and the button offers to authorize.
			if (auth.HasAuthToken && !String.IsNullOrEmpty(auth.Username))
			{
				txtUsername.Text = auth.Username;
				btnAuthorize.Text = GetLocalizedText("lblDeauthorize");
			}
			else
			{
				txtUsername.Text = GetLocalizedText("lblClickAuthorize");
				btnAuthorize.Text = GetLocalizedText("btnAuthorize");
			}

			FetchChannels2();
		}

		protected override void SetChannelToUi()
		{
			try
			{
				// The outer finally hides the indicator on every path, including the early return
				// after an API error.
				ShowLoadingIndicator();

				Boolean hasToken, isExpired;

				// if is editing, verify that token is still there in case the user de-auth his account inside manager mode
				auth.LoadTokenInfoAsNeeded(out hasToken, out isExpired, isAdding);

				// A new channel, or one without a token, clears fetchChannels so no channel list
				// is requested.
				if (isAdding || !auth.HasAuthToken)
					fetchChannels = false;

				try
				{
					// At most two passes: the first may refresh an expired token and the second
					// retries loading the user with it. A loaded user that differs from
					// Channel.Username is deauthorized and fetching is stopped.
					for (Int32 t = 0; t < 2; t++)
					{
						if (auth.GetUserAsNeeded(true))
						{
							if (auth.User.name == Channel.Username)
								break;

							// Forced to become someone else, so we need to deauthorize.
							auth.DeauthorizeAndSave(false);
							
							fetchChannels = false;
							break;
						}
						else
						{
							Boolean tokenValid;
							if (!hasToken)
							{
								tokenValid = auth.HasAuthToken && auth.CheckToken(out isExpired);
								hasToken = tokenValid;
							}
							else
							{
								tokenValid = true;
							}

							// The loop continues only when the token is valid, expired and
							// refreshed successfully; a valid, unexpired token with no user stops
							// fetching.
							if (!(tokenValid && isExpired) || !auth.RefreshAuthTokenAsNeeded(isExpired))
							{
								fetchChannels = false;
								break;
							}
						}
					}
				}
				catch (ApiException ex)
				{
					// The API message is framed by two line breaks before and after it; the return
					// still runs both finally blocks.
					ShowError(String.Format(
						GetLocalizedText("msgAPIError"), String.Format("{1}{1}{0}{1}{1}", ex.Message, Environment.NewLine)));
					return;
				}
				finally
				{
					// The base fill runs in finally so the controls are filled whether the token
					// checks succeed, break early or throw.
					base.SetChannelToUi();

					// Enable this combo-box only if there is more than one codec to choose from.
					cboCodec.Enabled = cboCodec.Items.Count > 1;

					refreshUIAuthorizedState();
				}
			}
			finally
			{
				HideLoadingIndicator();
			}
		}

		public override IStreamStat CreateStreamMonitor(String userName)
		{
			// The monitor is built once and reused; a null result leaves it unset, so a later call
			// tries again.
			if (this.monitor == null)
			{
				Boolean hasToken, isExpired;
				auth.LoadTokenInfoAsNeeded(out hasToken, out isExpired, false);

				Boolean hasAuthToken = auth.HasAuthToken;
				if (!hasAuthToken)
					return null;

				// Mirrors the token check in SetChannelToUi, but nothing is refreshed here:
				// without a valid, unexpired token no user is loaded and null is returned.
				if (!hasToken)
					hasToken = hasAuthToken && auth.CheckToken(out isExpired);

				Boolean hasUser = false;
				if (hasToken && !isExpired)
					hasUser = auth.GetUserAsNeeded(false);

				if (!hasUser)
				{
					return null;
				}

				// The user name must be the authorized user or one of its channels
				if (userName != auth.User.name && !auth.GetChannels().ContainsKey(userName))
				{
					Api.ClearAccessToken();
					return null;
				}

				// The new monitor gets an Interval of 15000.
				this.monitor = new StreamMonitor(auth, userName)
				{
					Interval = 15000
				};
			}

			return this.monitor;
		}

		#endregion

		/// <summary>Disposes this Props instance.</summary>
		/// <param name="disposing"></param>
		protected override void Dispose(Boolean disposing)
		{
			// _oAuth and auth refer to the same object, so clearing both after disposing stops a
			// second Dispose call from disposing it again.
			if (this._oAuth != null)
			{
				auth.Dispose();
				this._oAuth = this.auth = null;
			}

			// The icon assigned in InitializeComponent is disposed and cleared regardless of the
			// disposing flag.
			if (pictureBox1.Image != null)
			{
				pictureBox1.Image.Dispose();
				pictureBox1.Image = null;
			}

			// The click handler attached in InitializeComponent is detached before base disposal.
			btnSetStreamInfo.Click -= this.btnSetStreamInfo_Click;

			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		private void btnSetStreamInfo_Click(object sender, EventArgs e)
		{
			// The same three validation steps as a save run first, so RtmpUrl and StreamName are
			// updated before the dialog opens; any failure stops here.
			if (!OnBeforeValidate(false) ||
				!ChannelIsValid2(false) ||
				!OnAfterValidate(false))
				return;

			// All five out results are discarded, and "editchannel" is passed as the last
			// argument.
			auth.showPrestreamDialog(out _, out _, out _, out _, out _, "editchannel");
		}

		/// <summary>
		/// Adjusts the inherited layout: base fields this service does not use are disabled, hidden
		/// or moved to negative coordinates, the authorize and stream info buttons are added to
		/// grpChannel, and the form is marked as requiring login.
		/// </summary>
		private void InitializeComponent()
		{
            this.btnAuthorize = new System.Windows.Forms.Button();
            this.btnSetStreamInfo = new System.Windows.Forms.Button();
            grpChannelCustom.SuspendLayout();
            grpChannel.SuspendLayout();
            grpVideoEncoding.SuspendLayout();
            grpAudioEncoding.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).BeginInit();
            pnlBwTest.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(numMaxBitrate)).BeginInit();
            pnlNConfigure.SuspendLayout();
            pnlNExtra.SuspendLayout();
            pnlNBuffer.SuspendLayout();
            pnlNResolution.SuspendLayout();
            pnlNPreset.SuspendLayout();
            pnlNMaxKeyint.SuspendLayout();
            pnlNQuality.SuspendLayout();
            pnlStrictCBR.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(numMaxBitrate2)).BeginInit();
            this.flpStreamDelay.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).BeginInit();
            pnlNFPS.SuspendLayout();
            grpNetworkConnection.SuspendLayout();
            this.flpMultitrack.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).BeginInit();
            this.SuspendLayout();
            // 
            // grpChannelCustom
            // 
            grpChannelCustom.Location = new System.Drawing.Point(79, 14);
            grpChannelCustom.Size = new System.Drawing.Size(517, 75);
            grpChannelCustom.Visible = false;
            // 
            // txtName
            // 
            txtName.Enabled = false;
            txtName.Location = new System.Drawing.Point(79, -159);
            txtName.Size = new System.Drawing.Size(432, 20);
            txtName.TabStop = false;
            txtName.Visible = false;
            // 
            // cboFlashUserAgent2
            // 
            cboFlashUserAgent2.Enabled = false;
            cboFlashUserAgent2.Location = new System.Drawing.Point(79, -52);
            cboFlashUserAgent2.TabStop = false;
            cboFlashUserAgent2.Visible = false;
            // 
            // lblFlashUserAgent2
            // 
            lblFlashUserAgent2.Enabled = false;
            lblFlashUserAgent2.Location = new System.Drawing.Point(5, -44);
            lblFlashUserAgent2.Visible = false;
            // 
            // lblStreamName
            // 
            lblStreamName.Location = new System.Drawing.Point(1, 43);
            lblStreamName.TabIndex = 0;
            lblStreamName.Text = "Stream Key:";
            // 
            // lblName
            // 
            lblName.Enabled = false;
            lblName.Location = new System.Drawing.Point(5, -159);
            lblName.Visible = false;
            // 
            // lblDescription
            // 
            lblDescription.Enabled = false;
            lblDescription.Location = new System.Drawing.Point(5, -136);
            lblDescription.Visible = false;
            // 
            // txtLink
            // 
            txtLink.Enabled = false;
            txtLink.Location = new System.Drawing.Point(79, -67);
            txtLink.Size = new System.Drawing.Size(432, 20);
            txtLink.TabStop = false;
            txtLink.Visible = false;
            // 
            // txtDescription
            // 
            txtDescription.Enabled = false;
            txtDescription.Location = new System.Drawing.Point(79, -136);
            txtDescription.Size = new System.Drawing.Size(432, 20);
            txtDescription.TabStop = false;
            txtDescription.Visible = false;
            // 
            // lblLink
            // 
            lblLink.Enabled = false;
            lblLink.Location = new System.Drawing.Point(5, -67);
            lblLink.Visible = false;
            // 
            // lblRtmpUrl
            // 
            lblRtmpUrl.Location = new System.Drawing.Point(1, 48);
            lblRtmpUrl.TabIndex = 3;
            lblRtmpUrl.Text = "Server:";
            // 
            // txtStreamName
            // 
            txtStreamName.Location = new System.Drawing.Point(75, -46);
            txtStreamName.PasswordChar = '*';
            txtStreamName.Size = new System.Drawing.Size(345, 20);
            txtStreamName.TabIndex = 1;
            txtStreamName.TabStop = false;
            // 
            // txtRtmpUrl
            // 
            txtRtmpUrl.Enabled = false;
            txtRtmpUrl.Location = new System.Drawing.Point(79, -51);
            txtRtmpUrl.Size = new System.Drawing.Size(432, 20);
            txtRtmpUrl.TabStop = false;
            txtRtmpUrl.Visible = false;
            // 
            // lblIngest
            // 
            lblIngest.Location = new System.Drawing.Point(-85, 151);
            lblIngest.Size = new System.Drawing.Size(77, 21);
            lblIngest.TabIndex = 2;
            lblIngest.Text = "Server:";
            // 
            // cboIngest
            // 
            cboIngest.Location = new System.Drawing.Point(-23, -60);
            cboIngest.MaxDropDownItems = 20;
            cboIngest.Size = new System.Drawing.Size(339, 21);
            cboIngest.TabIndex = 3;
            // 
            // grpChannel
            // 
            grpChannel.Controls.Add(btnSetStreamInfo);
            grpChannel.Controls.Add(this.btnAuthorize);
            grpChannel.Location = new System.Drawing.Point(78, 14);
            grpChannel.Margin = new System.Windows.Forms.Padding(4);
            grpChannel.Padding = new System.Windows.Forms.Padding(4);
            grpChannel.Size = new System.Drawing.Size(519, 71);
            grpChannel.Controls.SetChildIndex(lblLivePassword, 0);
            grpChannel.Controls.SetChildIndex(lblChannel, 0);
            grpChannel.Controls.SetChildIndex(txtPassword, 0);
            grpChannel.Controls.SetChildIndex(txtUsername, 0);
            grpChannel.Controls.SetChildIndex(lblLiveUsername, 0);
            grpChannel.Controls.SetChildIndex(lblStreamChannel, 0);
            grpChannel.Controls.SetChildIndex(cboStreamChannel, 0);
            grpChannel.Controls.SetChildIndex(lblIngest, 0);
            grpChannel.Controls.SetChildIndex(cboIngest, 0);
            grpChannel.Controls.SetChildIndex(pnlBwTest, 0);
            grpChannel.Controls.SetChildIndex(this.btnAuthorize, 0);
            grpChannel.Controls.SetChildIndex(btnSetStreamInfo, 0);
            // 
            // chkRecordStream
            // 
            chkRecordStream.Location = new System.Drawing.Point(75, 271);
            chkRecordStream.Margin = new System.Windows.Forms.Padding(4);
            // 
            // btnCancel
            //
            btnCancel.Location = new System.Drawing.Point(530, 376);
            btnCancel.Margin = new System.Windows.Forms.Padding(4);
            btnCancel.TabIndex = 14;
            // 
            // btnOK
            // 
            btnOK.Location = new System.Drawing.Point(449, 376);
            btnOK.Margin = new System.Windows.Forms.Padding(4);
            btnOK.TabIndex = 13;
            // 
            // lblStreamChannel
            // 
            lblStreamChannel.Location = new System.Drawing.Point(5, 43);
            lblStreamChannel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblStreamChannel.TabIndex = 3;
            // 
            // txtUsername
            // 
            txtUsername.Enabled = false;
            txtUsername.Margin = new System.Windows.Forms.Padding(5);
            txtUsername.ReadOnly = true;
            txtUsername.Size = new System.Drawing.Size(350, 20);
            txtUsername.TabStop = false;
            // 
            // lblLiveUsername
            // 
            lblLiveUsername.Location = new System.Drawing.Point(5, 18);
            lblLiveUsername.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblLiveUsername.Size = new System.Drawing.Size(66, 21);
            // 
            // txtPassword
            // 
            txtPassword.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            txtPassword.Enabled = false;
            txtPassword.Location = new System.Drawing.Point(71, -42);
            txtPassword.Margin = new System.Windows.Forms.Padding(5);
            txtPassword.Size = new System.Drawing.Size(74, 20);
            txtPassword.TabIndex = 0;
            txtPassword.TabStop = false;
            txtPassword.Visible = false;
            // 
            // lblLivePassword
            // 
            lblLivePassword.Enabled = false;
            lblLivePassword.Location = new System.Drawing.Point(5, -42);
            lblLivePassword.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lblLivePassword.TabIndex = 0;
            lblLivePassword.Visible = false;
            // 
            // cboStreamChannel
            // 
            cboStreamChannel.Location = new System.Drawing.Point(71, 43);
            cboStreamChannel.Margin = new System.Windows.Forms.Padding(4);
            cboStreamChannel.Size = new System.Drawing.Size(260, 21);
            cboStreamChannel.TabIndex = 4;
            // 
            // grpVideoEncoding
            // 
            grpVideoEncoding.Location = new System.Drawing.Point(78, 91);
            grpVideoEncoding.Margin = new System.Windows.Forms.Padding(4);
            grpVideoEncoding.Padding = new System.Windows.Forms.Padding(4);
            // 
            // grpAudioEncoding
            // 
            grpAudioEncoding.Location = new System.Drawing.Point(78, 166);
            grpAudioEncoding.Margin = new System.Windows.Forms.Padding(4);
            grpAudioEncoding.Padding = new System.Windows.Forms.Padding(4);
            grpAudioEncoding.Size = new System.Drawing.Size(519, 48);
            // 
            // pictureBox1
            // 
            pictureBox1.Image = global::Kick.Properties.Resources.properties_icon;
            pictureBox1.Location = new System.Drawing.Point(3, 11);
            pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            pictureBox1.Size = new System.Drawing.Size(66, 67);
            // 
            // lnkSignUpHere
            // 
            lnkSignUpHere.LinkArea = new System.Windows.Forms.LinkArea(0, 30);
            lnkSignUpHere.Location = new System.Drawing.Point(75, 348);
            lnkSignUpHere.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            lnkSignUpHere.Size = new System.Drawing.Size(159, 13);
            lnkSignUpHere.TabIndex = 10;
            lnkSignUpHere.Tag = "https://signup.example/kick";
            lnkSignUpHere.Text = "No Kick account? Sign up here.";
            // 
            // pnlBwTest
            // 
            pnlBwTest.Location = new System.Drawing.Point(424, 42);
            pnlBwTest.Size = new System.Drawing.Size(91, 23);
            pnlBwTest.TabIndex = 6;

            // 
            // lblTestBW
            // 
            lblTestBW.Size = new System.Drawing.Size(91, 23);
            // 
            // txtnumBitrate
            // 
            txtnumBitrate.Margin = new System.Windows.Forms.Padding(4);
            txtnumBitrate.TabIndex = 3;
            // 
            // cboMode
            // 
            cboMode.Margin = new System.Windows.Forms.Padding(2);
            cboMode.TabIndex = 5;
            // 
            // lblQMode
            //
            lblQMode.TabIndex = 4;
            // 
            // cboAudioCodec
            // 
            cboAudioCodec.Margin = new System.Windows.Forms.Padding(2);
            // 
            // cboAudioBitrate
            // 
            cboAudioBitrate.Margin = new System.Windows.Forms.Padding(2);
            // 
            // cboAudioFormat
            // 
            cboAudioFormat.Margin = new System.Windows.Forms.Padding(2);
            // 
            // pnlMainBorder
            // 
            pnlMainBorder.Anchor = (System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            pnlMainBorder.Location = new System.Drawing.Point(75, 12);
            pnlMainBorder.Margin = new System.Windows.Forms.Padding(4);
            pnlMainBorder.Size = new System.Drawing.Size(525, 256);
            pnlMainBorder.TabIndex = 0;
            // 
            // lblNVQuality
            // 
            lblNVQuality.BackColor = System.Drawing.Color.Transparent;
            // 
            // lblVStrictCBR
            // 
			lblVStrictCBR.BackColor = System.Drawing.Color.Transparent;
            // 
            // lblChannel
            // 
            lblChannel.TabIndex = 0;
            // 
            // lblVersion
            // 
            lblVersion.Location = new System.Drawing.Point(488, 271);
            lblVersion.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            // 
            // lblNVExtra
            // 
            lblNVExtra.BackColor = System.Drawing.Color.Transparent;
            // 
            // lblNVBuffer
            // 
            lblNVBuffer.BackColor = System.Drawing.Color.Transparent;
            // 
            // lblNVResolution
            // 
            lblNVResolution.BackColor = System.Drawing.Color.Transparent;
            // 
            // lblNVPreset
            // 
            lblNVPreset.BackColor = System.Drawing.Color.Transparent;
            // 
            // lblNVKeyint
            // 
            lblNVKeyint.BackColor = System.Drawing.Color.Transparent;
            // 
            // flpStreamDelay
            // 
            this.flpStreamDelay.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpStreamDelay.Location = new System.Drawing.Point(72, 315);
            this.flpStreamDelay.Margin = new System.Windows.Forms.Padding(4);
            this.flpStreamDelay.Size = new System.Drawing.Size(226, 20);
            // 
            // numStreamDelay
            // 
            this.numStreamDelay.Maximum = new decimal(new int[] {
            1999,
            0,
            0,
            0});
            // 
            // lblNVFPS
            // 
            lblNVFPS.BackColor = System.Drawing.Color.Transparent;
            // 
            // grpNetworkConnection
            // 
            grpNetworkConnection.Location = new System.Drawing.Point(78, 217);
            grpNetworkConnection.Margin = new System.Windows.Forms.Padding(4);
            grpNetworkConnection.Padding = new System.Windows.Forms.Padding(4);
            grpNetworkConnection.Size = new System.Drawing.Size(519, 47);
            // 
            // cboAdapter
            // 
            cboAdapter.Margin = new System.Windows.Forms.Padding(2);
            // 
            // btnDeleteChannel
            // 
            btnDeleteChannel.Location = new System.Drawing.Point(75, 376);
            btnDeleteChannel.Margin = new System.Windows.Forms.Padding(2);
            btnDeleteChannel.TabIndex = 11;
            // 
            // flpMultitrack
            // 
            this.flpMultitrack.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpMultitrack.Location = new System.Drawing.Point(93, 294);
            this.flpMultitrack.Size = new System.Drawing.Size(319, 17);
            // 
            // btnAuthorize
            // 
            this.btnAuthorize.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            this.btnAuthorize.ForeColor = System.Drawing.Color.White;
            this.btnAuthorize.Location = new System.Drawing.Point(424, 18);
            this.btnAuthorize.Name = "btnAuthorize";
            this.btnAuthorize.Size = new System.Drawing.Size(91, 22);
            this.btnAuthorize.UseVisualStyleBackColor = false;
            this.btnAuthorize.TabIndex = 2;
            this.btnAuthorize.Text = "Authorize";
            this.btnAuthorize.Click += new System.EventHandler(this.btnAuthorize_Click);
            // 
            // btnSetStreamInfo
            //
            btnSetStreamInfo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            btnSetStreamInfo.BackColor = System.Drawing.SystemColors.ControlDarkDark;
            btnSetStreamInfo.ForeColor = System.Drawing.Color.White;
            btnSetStreamInfo.Location = new System.Drawing.Point(334, 42);
            btnSetStreamInfo.Margin = new System.Windows.Forms.Padding(0, 0, 3, 3);
            btnSetStreamInfo.Name = "btnSetStreamInfo";
            btnSetStreamInfo.Size = new System.Drawing.Size(87, 23);
            btnSetStreamInfo.UseVisualStyleBackColor = false;
            btnSetStreamInfo.TabIndex = 5;
            btnSetStreamInfo.Text = "Set stream info";
            btnSetStreamInfo.Click += new System.EventHandler(this.btnSetStreamInfo_Click);
            // 
            // Props
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(616, 410);
            this.Location = new System.Drawing.Point(0, 0);
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "Props";
            this.RequiresLogin = true;
            this.SignUpLinkText = "No Kick account? Sign up here.";
            this.SignUpLinkUrl = "https://signup.example/kick";
            this.Text = "Kick Properties";
            grpChannelCustom.ResumeLayout(false);
            grpChannelCustom.PerformLayout();
            grpChannel.ResumeLayout(false);
            grpChannel.PerformLayout();
            grpVideoEncoding.ResumeLayout(false);
            grpVideoEncoding.PerformLayout();
            grpAudioEncoding.ResumeLayout(false);
            grpAudioEncoding.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox1)).EndInit();
            pnlBwTest.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(numMaxBitrate)).EndInit();
            pnlNConfigure.ResumeLayout(false);
            pnlNExtra.ResumeLayout(false);
            pnlNExtra.PerformLayout();
            pnlNBuffer.ResumeLayout(false);
            pnlNBuffer.PerformLayout();
            pnlNResolution.ResumeLayout(false);
            pnlNResolution.PerformLayout();
            pnlNPreset.ResumeLayout(false);
            pnlNPreset.PerformLayout();
            pnlNMaxKeyint.ResumeLayout(false);
            pnlNMaxKeyint.PerformLayout();
            pnlNQuality.ResumeLayout(false);
            pnlNQuality.PerformLayout();
            pnlStrictCBR.ResumeLayout(false);
            pnlStrictCBR.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(numMaxBitrate2)).EndInit();
            this.flpStreamDelay.ResumeLayout(false);
            this.flpStreamDelay.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numStreamDelay)).EndInit();
            pnlNFPS.ResumeLayout(false);
            pnlNFPS.PerformLayout();
            grpNetworkConnection.ResumeLayout(false);
            grpNetworkConnection.PerformLayout();
            this.flpMultitrack.ResumeLayout(false);
            this.flpMultitrack.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbMultitrack)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
		}
	}
}
