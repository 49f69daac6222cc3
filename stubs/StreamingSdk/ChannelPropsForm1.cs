// Stand-in for the host SDK's channel properties form (BriviRa.StreamingSdk.ChannelPropsForm1): the
// controls and hooks the add-ins use, laid out plainly. On load it fixes the channel and fills the
// form (SetChannelToUi); OK runs OnBeforeValidate, ChannelIsValid2, SetChannelFromUi,
// OnAfterValidate, then OnBeforeSave, Save and OnAfterSave, and closes with DialogResult.OK.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using QuameLix.ControlLibrary;

namespace BriviRa.StreamingSdk
{
	/// <summary>Colours of the form's links.</summary>
	public class LinkColors
	{
		public Color ActiveLinkColor { get; set; }
		public Color LinkColor { get; set; }
		public Color DisabledLinkColor { get; set; }
		public Color VisitedLinkColor { get; set; }
	}

	/// <summary>Options of the bandwidth test that the add-in may set before it runs.</summary>
	public class TestBandwidthDialogOptions
	{
		/// <summary>Test with the form's channel as it is edited (else with a copy of it).</summary>
		public bool UseChannelPropsFromParentForm { get; set; }
	}

	public class ChannelPropsForm1 : ChannelProps
	{
		#region Controls

		protected Button btnOK, btnCancel, btnDeleteChannel;
		protected CheckBox chkRecordStream;
		protected ComboBox cboStreamChannel, cboIngest, cboMode, cboCodec, cboCodec1, cboAdapter, cboAudioFormat, cboAudioBitrate, cboAudioCodec, cboFlashUserAgent2;
		protected NumericUpDown numMaxBitrate, numStreamDelay;
		protected NumericUpDownEx2 numMaxBitrate2;
		protected TextBox txtUsername, txtPassword, txtName, txtLink, txtRtmpUrl, txtStreamName, txtDescription, txtnumBitrate;
		protected LinkLabel lnkSignUpHere;
		protected PictureBox pictureBox1, pictureBox2, pbMultitrack;
		protected GroupBox grpChannel, grpChannelCustom, grpVideoEncoding, grpAudioEncoding, grpNetworkConnection;
		protected Panel pnlMainBorder, pnlBwTest, pnlNConfigure, pnlNExtra, pnlNBuffer, pnlNResolution, pnlNPreset, pnlNMaxKeyint, pnlNQuality, pnlNFPS, pnlStrictCBR;
		protected FlowLayoutPanel flpStreamDelay, flpMultitrack;
		protected Label lblTestBW, lblChannel, lblIngest, lblLivePassword, lblLiveUsername, lblStreamChannel, lblVersion, lblDescription, lblLink,
			lblRtmpUrl, lblQMode, lblName, lblStreamName, lblFlashUserAgent2, lblNCodec, lblNMaxBitrate, lblNACodec, lblNAudioBitrate, lblNAudioFormat,
			lblVideoEncoding, lblNVResolution, lblNVFPS, lblNVBuffer, lblNVKeyint, lblNVPreset, lblVStrictCBR, lblNVExtra, lblNVQuality, lblAdapter, lblChannelCustom;
		readonly Label lblLoading;

		#endregion

		#region State

		protected string _serviceName;
		protected bool isAdding, pvDebug, programmaticChange;
		/// <summary>Whether channels are fetched when a user name is typed in.</summary>
		protected bool fetchChannels = true;
		/// <summary>Output size; 0 x 0 follows the stage.</summary>
		protected int _videoWidth, _videoHeight;
		/// <summary>
		/// Audio formats, "code|codec|sample rate/channels" to their text. A channel keeps the code as its AudioFormat (17:
		/// 44100 Hz stereo, 18: 44100 Hz mono, 0 and 1 the low rates) and the rate/channels as its AudioFormat2.
		/// </summary>
		protected Dictionary<string, string> AudioFormatsEx = new Dictionary<string, string>
		{
			{ "0|aac|22050/1", "22050 Hz mono" }, { "1|aac|22050/2", "22050 Hz stereo" }, { "18|aac|44100/1", "44100 Hz mono" }, { "17|aac|44100/2", "44100 Hz stereo" },
		};
		/// <summary>Allowed audio bitrates (kbit/s) of each audio format code.</summary>
		protected Dictionary<int, List<int>> AudioBitrates = new Dictionary<int, List<int>>
		{
			{ 0, new List<int> { 32, 48, 64 } }, { 1, new List<int> { 48, 64, 96 } }, { 18, new List<int> { 64, 96, 128 } },
			{ 17, new List<int> { 96, 128, 160, 192, 256, 320 } },
		};
		/// <summary>The video encoders the host offers, key to name.</summary>
		protected IDictionary<string, string> VideoCodecs = new Dictionary<string, string>
		{
			{ Channel.X264EncoderKey, Channel.X264EncoderName }, { Channel.NVENCExtEncoderKey, Channel.NVENCExtEncoderName },
			{ Channel.NVENCHevcEncoderKey, Channel.NVENCHevcEncoderName }, { Channel.QuickSync2ExtEncoderKey, Channel.QuickSyncExtEncoderName },
			{ Channel.VideoCodecEngine2ExtEncoderKey, Channel.VideoCodecEngineExtEncoderName }, { Channel.AV1NVencExtEncoderKey, Channel.AV1NVencExtEncoderName },
		};

		protected LinkColors LinkColors
		{
			get => linkColors;
			set
			{
				linkColors = value;
				if (value == null) return;
				lnkSignUpHere.ActiveLinkColor = value.ActiveLinkColor;
				lnkSignUpHere.LinkColor = value.LinkColor;
				lnkSignUpHere.DisabledLinkColor = value.DisabledLinkColor;
				lnkSignUpHere.VisitedLinkColor = value.VisitedLinkColor;
			}
		}
		LinkColors linkColors;

		/// <summary>The channel signs in with the service (no user name and stream key typed in).</summary>
		public bool RequiresLogin { get; set; }
		/// <summary>Whether channels are fetched once a typed-in user name is done.</summary>
		public bool FetchChannelsOnUsernameInput { get; set; } = true;
		public string SignUpLinkText { get => lnkSignUpHere.Text; set => lnkSignUpHere.Text = value; }
		public string SignUpLinkUrl { get => lnkSignUpHere.Tag as string; set => lnkSignUpHere.Tag = value; }

		/// <summary>The add-in's auth object (the same one as _oAuth); it works on the form's channel.</summary>
		protected StreamAuth StreamAuth
		{
			get => _oAuth as StreamAuth;
			set
			{
				_oAuth = value;
				if (value != null && Channel != null) value.Channel = Channel;
			}
		}

		/// <summary>The channel the form edits, which is also the auth object's.</summary>
		public override Channel Channel
		{
			get => base.Channel;
			set
			{
				base.Channel = value;
				if (StreamAuth != null) StreamAuth.Channel = value;
				AddResourceManagers();
			}
		}

		protected bool isEditing => !isAdding;
		/// <summary>Output frame rate; null follows the stage.</summary>
		protected string _framerate;
		/// <summary>Whether the machine's AMD, NVIDIA and Intel hardware encoders may be used (none here).</summary>
		protected bool _vceAllowed, _nvAllowed, _qsAllowed;
		/// <summary>The encoder buffer as a multiple of the maximum bitrate.</summary>
		protected decimal MaxBitrateToBufferSizeMultiplier => 1m;
		/// <summary>Set when the host is to start streaming on the channel once the form closes with OK.</summary>
		public bool StartStreamOnSave { get; set; }
		public bool SelectFlashUserAgent { get; set; }

		/// <summary>The selected encoder's key; setting it selects that encoder when offered.</summary>
		protected string cboCodecValue
		{
			get => SelectedCodecKey;
			set
			{
				var index = CodecIndex(value);
				if (index >= 0) cboCodec.SelectedIndex = index;
			}
		}

		/// <summary>The place in cboCodec of the encoder with the key, or -1 when it is not offered.</summary>
		int CodecIndex(string key) => cboCodec.Items.Cast<KeyValuePair<string, string>>().ToList().FindIndex(kv => kv.Key == key);

		/// <summary>Whether the selected encoder is a hardware one.</summary>
		protected bool isHw => SelectedCodecKey != null && SelectedCodecKey != Channel.X264EncoderKey;

		protected string SelectedCodecKey => cboCodec.SelectedItem is KeyValuePair<string, string> kv ? kv.Key : null;
		protected bool isNV => SelectedCodecKey == Channel.NVENCExtEncoderKey;
		protected bool isNV2 => SelectedCodecKey == Channel.AV1NVencExtEncoderKey;
		protected bool isNVHevc => SelectedCodecKey == Channel.NVENCHevcEncoderKey;

		protected virtual bool SkipRepositionForRequiresLoginProperty => false;
		protected virtual bool UseKbitAudioRate => false;
		protected virtual int DefaultHighestBitrate { get; set; } = 20000;
		protected virtual int DefaultMaxBitrate { get; set; } = 2500;

		/// <summary>A new channel's settings.</summary>
		protected virtual Channel ChannelDefaults2
		{
			get => (channelDefaults ?? (channelDefaults = new Channel
			{
				ServiceName = _serviceName, Name = _serviceName, VCodec = Channel.X264EncoderKey, Preset = "veryfast", CodecCommands = "", CBR = "1",
				MaxBitrate = DefaultMaxBitrate + "k", BufferSize = DefaultMaxBitrate + "k", KeyInt = "2", ACodec = "aac",
				AudioFormat = "17", AudioFormat2 = "44100/2", ABitRate = UseKbitAudioRate ? "160" : "160000",
			})).Clone();
			set => channelDefaults = value;
		}
		Channel channelDefaults;

		#endregion

		public ChannelPropsForm1()
		{
			SuspendLayout();
			Text = "Channel properties";
			ClientSize = new Size(610, 410);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;

			grpChannel = Add(this, new GroupBox { Name = "grpChannel", Text = "Channel", Location = new Point(78, 14), Size = new Size(519, 71) });
			grpChannelCustom = Add(this, new GroupBox { Name = "grpChannelCustom", Visible = false, Location = new Point(78, 14), Size = new Size(519, 71) });
			grpVideoEncoding = Add(this, new GroupBox { Name = "grpVideoEncoding", Text = "Video encoding", Location = new Point(78, 91), Size = new Size(519, 70) });
			grpAudioEncoding = Add(this, new GroupBox { Name = "grpAudioEncoding", Text = "Audio encoding", Location = new Point(78, 166), Size = new Size(519, 48) });
			grpNetworkConnection = Add(this, new GroupBox { Name = "grpNetworkConnection", Visible = false });
			pnlMainBorder = Add(this, new Panel { Name = "pnlMainBorder", Visible = false });
			pictureBox1 = Add(this, new PictureBox { Name = "pictureBox1", Location = new Point(3, 11), Size = new Size(66, 67) });
			pictureBox2 = Add(this, new PictureBox { Name = "pictureBox2", Visible = false });
			chkRecordStream = Add(this, new CheckBox { Name = "chkRecordStream", Text = "Record the stream", Location = new Point(78, 222), AutoSize = true });
			flpStreamDelay = Add(this, new FlowLayoutPanel { Name = "flpStreamDelay", Location = new Point(78, 248), Size = new Size(300, 26) });
			flpMultitrack = Add(this, new FlowLayoutPanel { Name = "flpMultitrack", Visible = false });
			pbMultitrack = Add(flpMultitrack, new PictureBox { Name = "pbMultitrack" });
			numStreamDelay = Add(flpStreamDelay, new NumericUpDown { Name = "numStreamDelay", Maximum = 3600 });
			lnkSignUpHere = Add(this, new LinkLabel { Name = "lnkSignUpHere", Location = new Point(78, 348), AutoSize = true });
			lblVersion = Add(this, new Label { Name = "lblVersion", Location = new Point(5, 380), AutoSize = true });
			btnOK = Add(this, new Button { Name = "btnOK", Text = "OK", Location = new Point(449, 376) });
			btnCancel = Add(this, new Button { Name = "btnCancel", Text = "Cancel", Location = new Point(530, 376), DialogResult = DialogResult.Cancel });
			btnDeleteChannel = Add(this, new Button { Name = "btnDeleteChannel", Text = "Delete", Visible = false });
			lblLoading = Add(this, new Label { Name = "lblLoading", Text = "Loading...", Visible = false, AutoSize = true, Location = new Point(5, 360) });

			lblLiveUsername = Add(grpChannel, new Label { Name = "lblLiveUsername", Text = "Account:", Location = new Point(5, 18), AutoSize = true });
			txtUsername = Add(grpChannel, new TextBox { Name = "txtUsername", Location = new Point(71, 15), Width = 260 });
			lblLivePassword = Add(grpChannel, new Label { Name = "lblLivePassword", Text = "Stream key:", Visible = false });
			txtPassword = Add(grpChannel, new TextBox { Name = "txtPassword", Visible = false, PasswordChar = '*' });
			lblStreamChannel = Add(grpChannel, new Label { Name = "lblStreamChannel", Text = "Channel:", Location = new Point(5, 43), AutoSize = true });
			cboStreamChannel = Add(grpChannel, new ComboBox { Name = "cboStreamChannel", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(71, 40), Width = 260 });
			lblChannel = Add(grpChannel, new Label { Name = "lblChannel", Visible = false });
			lblIngest = Add(grpChannel, new Label { Name = "lblIngest", Text = "Server:", Visible = false });
			cboIngest = Add(grpChannel, new ComboBox { Name = "cboIngest", DropDownStyle = ComboBoxStyle.DropDownList, Visible = false });
			pnlBwTest = Add(grpChannel, new Panel { Name = "pnlBwTest", Location = new Point(424, 40), Size = new Size(91, 23) });
			lblTestBW = Add(pnlBwTest, new Label { Name = "lblTestBW", Text = "Test bandwidth", Dock = DockStyle.Fill });

			lblName = Add(grpChannelCustom, new Label { Name = "lblName", Text = "Name:" });
			txtName = Add(grpChannelCustom, new TextBox { Name = "txtName" });
			lblDescription = Add(grpChannelCustom, new Label { Name = "lblDescription", Text = "Description:" });
			txtDescription = Add(grpChannelCustom, new TextBox { Name = "txtDescription" });
			lblRtmpUrl = Add(grpChannelCustom, new Label { Name = "lblRtmpUrl", Text = "RTMP URL:" });
			txtRtmpUrl = Add(grpChannelCustom, new TextBox { Name = "txtRtmpUrl" });
			lblStreamName = Add(grpChannelCustom, new Label { Name = "lblStreamName", Text = "Stream key:" });
			txtStreamName = Add(grpChannelCustom, new TextBox { Name = "txtStreamName" });
			lblLink = Add(grpChannelCustom, new Label { Name = "lblLink", Text = "Link:" });
			txtLink = Add(grpChannelCustom, new TextBox { Name = "txtLink" });
			lblFlashUserAgent2 = Add(grpChannelCustom, new Label { Name = "lblFlashUserAgent2" });
			cboFlashUserAgent2 = Add(grpChannelCustom, new ComboBox { Name = "cboFlashUserAgent2" });
			lblChannelCustom = Add(grpChannelCustom, new Label { Name = "lblChannelCustom" });

			lblVideoEncoding = Add(grpVideoEncoding, new Label { Name = "lblVideoEncoding", Visible = false });
			lblNCodec = Add(grpVideoEncoding, new Label { Name = "lblNCodec", Text = "Codec:", Location = new Point(5, 20), AutoSize = true });
			cboCodec = Add(grpVideoEncoding, new ComboBox { Name = "cboCodec", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(71, 17), Width = 160 });
			cboCodec1 = Add(grpVideoEncoding, new ComboBox { Name = "cboCodec1", Visible = false });
			lblQMode = Add(grpVideoEncoding, new Label { Name = "lblQMode", Text = "Mode:", Location = new Point(240, 20), AutoSize = true });
			cboMode = Add(grpVideoEncoding, new ComboBox { Name = "cboMode", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(285, 17), Width = 80 });
			lblNMaxBitrate = Add(grpVideoEncoding, new Label { Name = "lblNMaxBitrate", Text = "Bitrate (kbps):", Location = new Point(5, 46), AutoSize = true });
			numMaxBitrate = Add(grpVideoEncoding, new NumericUpDown { Name = "numMaxBitrate", Minimum = 100, Maximum = 100000, Location = new Point(100, 43), Width = 80 });
			numMaxBitrate2 = Add(grpVideoEncoding, new NumericUpDownEx2 { Name = "numMaxBitrate2", Minimum = 100, Maximum = 100000, Visible = false });
			txtnumBitrate = Add(grpVideoEncoding, new TextBox { Name = "txtnumBitrate", Visible = false });
			pnlNConfigure = Add(grpVideoEncoding, new Panel { Name = "pnlNConfigure", Visible = false });
			pnlNExtra = Add(grpVideoEncoding, new Panel { Name = "pnlNExtra", Visible = false });
			pnlNBuffer = Add(grpVideoEncoding, new Panel { Name = "pnlNBuffer", Visible = false });
			pnlNResolution = Add(grpVideoEncoding, new Panel { Name = "pnlNResolution", Visible = false });
			pnlNPreset = Add(grpVideoEncoding, new Panel { Name = "pnlNPreset", Visible = false });
			pnlNMaxKeyint = Add(grpVideoEncoding, new Panel { Name = "pnlNMaxKeyint", Visible = false });
			pnlNQuality = Add(grpVideoEncoding, new Panel { Name = "pnlNQuality", Visible = false });
			pnlNFPS = Add(grpVideoEncoding, new Panel { Name = "pnlNFPS", Visible = false });
			pnlStrictCBR = Add(grpVideoEncoding, new Panel { Name = "pnlStrictCBR", Visible = false });
			lblNVResolution = Add(pnlNResolution, new Label { Name = "lblNVResolution" });
			lblNVFPS = Add(pnlNFPS, new Label { Name = "lblNVFPS" });
			lblNVBuffer = Add(pnlNBuffer, new Label { Name = "lblNVBuffer" });
			lblNVKeyint = Add(pnlNMaxKeyint, new Label { Name = "lblNVKeyint" });
			lblNVPreset = Add(pnlNPreset, new Label { Name = "lblNVPreset" });
			lblNVQuality = Add(pnlNQuality, new Label { Name = "lblNVQuality" });
			lblNVExtra = Add(pnlNExtra, new Label { Name = "lblNVExtra" });
			lblVStrictCBR = Add(pnlStrictCBR, new Label { Name = "lblVStrictCBR" });
			lblAdapter = Add(pnlNConfigure, new Label { Name = "lblAdapter" });
			cboAdapter = Add(pnlNConfigure, new ComboBox { Name = "cboAdapter" });

			lblNACodec = Add(grpAudioEncoding, new Label { Name = "lblNACodec", Text = "Codec:", Location = new Point(5, 20), AutoSize = true });
			cboAudioCodec = Add(grpAudioEncoding, new ComboBox { Name = "cboAudioCodec", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(71, 17), Width = 80 });
			lblNAudioFormat = Add(grpAudioEncoding, new Label { Name = "lblNAudioFormat", Text = "Format:", Location = new Point(160, 20), AutoSize = true });
			cboAudioFormat = Add(grpAudioEncoding, new ComboBox { Name = "cboAudioFormat", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(210, 17), Width = 130 });
			lblNAudioBitrate = Add(grpAudioEncoding, new Label { Name = "lblNAudioBitrate", Text = "Bitrate:", Location = new Point(350, 20), AutoSize = true });
			cboAudioBitrate = Add(grpAudioEncoding, new ComboBox { Name = "cboAudioBitrate", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(400, 17), Width = 80 });

			cboMode.Items.AddRange(new object[] { "CBR", "VBR", "Strict CBR" });
			cboAudioCodec.Items.Add("aac");
			cboAudioCodec.DrawMode = DrawMode.OwnerDrawFixed;
			cboAudioCodec.DrawItem += PresetComboBox_DrawItem;
			cboAudioCodec.DropDownClosed += PresetComboBox_DropDownClosed;
			cboAudioBitrate.Validating += (s, e) => OnAudioBitrateChanged(s, e);
			numMaxBitrate2.ValueChanged += (s, e) => numMaxBitrate.Value = Math.Max(numMaxBitrate.Minimum, Math.Min(numMaxBitrate.Maximum, numMaxBitrate2.Value));
			cboCodec.DisplayMember = "Value";
			cboCodec.SelectedIndexChanged += cboCodec_SelectedIndexChanged;
			cboAudioFormat.SelectedIndexChanged += (s, e) => FillAudioBitrates();
			txtUsername.Validated += txtUsername_Validated;
			txtUsername.TextChanged += txtUsername_TextChanged;
			btnOK.Click += (s, e) =>
			{
				if (ValidateAndSave(false, true))
				{
					DialogResult = DialogResult.OK;
					Close();
				}
			};
			lnkSignUpHere.LinkClicked += (s, e) => QuameLix.ControlLibrary.Utils.OpenLinkInBrowser(SignUpLinkUrl);
			lblTestBW.Click += _btnTestBwClickHandler;
			AcceptButton = btnOK;
			CancelButton = btnCancel;
			ResumeLayout(false);
		}

		protected static T Add<T>(Control parent, T child) where T : Control
		{
			parent.Controls.Add(child);
			return child;
		}

		#region Loading

		protected override void OnLoad(EventArgs e)
		{
			AddResourceManagers();
			// a form the host opens without a channel adds one (a form made with arguments is told so by them)
			isAdding |= Channel == null;
			OnBeforeFixChannelSettings(!isAdding);
			if (Channel == null)
				Channel = ChannelDefaults2;
			cboCodec.Items.Clear();
			foreach (var codec in VideoCodecs)
				if (OnBeforeAddEachVideoCodec(codec.Key, codec.Value))
					cboCodec.Items.Add(codec);
			cboAudioFormat.Items.Clear();
			foreach (var format in AudioFormatsEx)
				cboAudioFormat.Items.Add(format);
			cboAudioFormat.DisplayMember = "Value";
			numMaxBitrate.Maximum = Math.Min(numMaxBitrate.Maximum, DefaultHighestBitrate);
			base.OnLoad(e);
			SetChannelToUi();
		}

		bool resourcesAdded;

		/// <summary>
		/// The add-in's texts, once the form has the host: when the host hands it the channel (a form the host makes to go
		/// live or to exchange stream info is never shown), else when it loads.
		/// </summary>
		void AddResourceManagers()
		{
			if (Host == null || resourcesAdded)
				return;
			resourcesAdded = true;
			LoadResourceManagers();
		}

		/// <summary>Adds the add-in's own resources (its Properties.Resources) for localized text, unless the form added them already.</summary>
		protected virtual void LoadResourceManagers()
		{
			var assembly = GetType().Assembly;
			var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".Properties.Resources.resources"));
			if (name == null)
				return;
			var baseName = name.Substring(0, name.Length - ".resources".Length);
			if (!ResMgrs.Any(rm => rm.BaseName == baseName))
				ResMgrs.Add(new ResourceManager(baseName, assembly));
		}

		protected virtual void OnBeforeFixChannelSettings(bool isEditing)
		{
		}

		/// <summary>Whether the encoder may be offered; all are by default.</summary>
		protected virtual bool OnBeforeAddEachVideoCodec(string key, string value) => true;

		/// <summary>Fills the form from the channel.</summary>
		protected virtual void SetChannelToUi()
		{
			var channel = Channel;
			// where the add-in names the channel itself, the name box holds what the add-in puts there
			if (ChannelNameOverride == null)
				txtName.Text = channel.Name;
			txtDescription.Text = channel.Description;
			txtUsername.Text = channel.Username;
			txtPassword.Text = channel.Password;
			txtRtmpUrl.Text = channel.RtmpUrl;
			txtStreamName.Text = channel.StreamName;
			txtLink.Text = channel.Link;
			chkRecordStream.Checked = channel.RecordStream;
			numStreamDelay.Value = Math.Max(numStreamDelay.Minimum, Math.Min(numStreamDelay.Maximum, channel.Delay));
			_videoWidth = channel.VideoWidth;
			_videoHeight = channel.VideoHeight;
			numMaxBitrate.Value = Math.Max(numMaxBitrate.Minimum, Math.Min(numMaxBitrate.Maximum, Kbit(channel.MaxBitrate, DefaultMaxBitrate)));
			cboMode.SelectedIndex = Math.Min(cboMode.Items.Count - 1, ModeIndex(channel.CBR));
			var codecIndex = CodecIndex(channel.VCodec);
			cboCodec.SelectedIndex = codecIndex >= 0 ? codecIndex : (cboCodec.Items.Count > 0 ? 0 : -1);
			cboAudioCodec.SelectedIndex = 0;
			var formatIndex = cboAudioFormat.Items.Cast<KeyValuePair<string, string>>().ToList().FindIndex(kv => kv.Key.StartsWith(channel.AudioFormat + "|"));
			cboAudioFormat.SelectedIndex = formatIndex >= 0 ? formatIndex : cboAudioFormat.Items.Count - 1;
			cboAudioBitrate.Text = UseKbitAudioRate ? channel.ABitRate : (Kbit(channel.ABitRate, 160000) / 1000).ToString(CultureInfo.InvariantCulture);
		}

		void FillAudioBitrates()
		{
			cboAudioBitrate.Items.Clear();
			if (cboAudioFormat.SelectedItem is KeyValuePair<string, string> format && AudioBitrates.TryGetValue(int.Parse(format.Key.Split('|')[0]), out var rates))
				foreach (var rate in rates) cboAudioBitrate.Items.Add(rate.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>The channel list from the add-in (name to value), bound to cboStreamChannel.</summary>
		protected void FetchChannels2()
		{
			var channels = _oAuth?.GetChannels() ?? new Dictionary<string, string>();
			cboStreamChannel.DataSource = null;
			cboStreamChannel.Items.Clear();
			if (channels.Count == 0)
				return;
			QuameLix.ControlLibrary.Extensions.ComboBoxExtensions.BindDictionaryToDataSource(cboStreamChannel, channels);
			var selected = channels.Keys.ToList().IndexOf(Channel?.StreamChannel ?? "");
			cboStreamChannel.SelectedIndex = Math.Max(0, selected);
		}

		/// <summary>The typed user name is taken once it is validated; nothing happens while typing.</summary>
		protected void txtUsername_TextChanged(object sender, EventArgs e)
		{
		}

		/// <summary>Draws an item of the audio codec list.</summary>
		protected void PresetComboBox_DrawItem(object sender, DrawItemEventArgs e)
		{
			e.DrawBackground();
			if (e.Index >= 0)
				TextRenderer.DrawText(e.Graphics, ((ComboBox)sender).Items[e.Index].ToString(), e.Font, e.Bounds, e.ForeColor, TextFormatFlags.Left);
			e.DrawFocusRectangle();
		}

		protected void PresetComboBox_DropDownClosed(object sender, EventArgs e)
		{
			((ComboBox)sender).Invalidate();
		}

		/// <summary>Called when the user changed the audio bitrate.</summary>
		protected virtual void OnAudioBitrateChanged(object sender, CancelEventArgs e)
		{
		}

		/// <summary>Called before the host's video encoding dialog is shown, and after it was closed.</summary>
		protected virtual void OnVideoEncodingConfigBeforeShowDialog(VideoEncodingConfig vec)
		{
		}

		protected virtual void OnVideoEncodingConfigAfterShowDialog(VideoEncodingConfig vec)
		{
		}

		/// <summary>The output sizes offered by the video encoding dialog, by index; 0 x 0 follows the stage.</summary>
		static readonly Size[] Resolutions = { Size.Empty, new Size(426, 240), new Size(640, 360), new Size(854, 480), new Size(1280, 720), new Size(1920, 1080) };

		protected virtual void GetResolutionValues(int index, ref int width, ref int height)
		{
			if (index < 0 || index >= Resolutions.Length) return;
			width = Resolutions[index].Width;
			height = Resolutions[index].Height;
		}

		protected string GetResolutionsText(int width, int height) => width == 0 && height == 0 ? "Current" : $"{width} x {height}";

		/// <summary>Whether NVENC is recommended over x264 here: only where NVIDIA encoders may be used.</summary>
		protected bool IsNvencCodecRecommended(string key, string value) => _nvAllowed && key.StartsWith("libh264nvext");

		/// <summary>The add-in's menu name (its form's static MenuName).</summary>
		public string GetMenuName() => GetType().GetField("MenuName", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string ?? Text;

		/// <summary>Writes a line (null: an empty one) to the host's log.</summary>
		public void WriteLogLine(string line) => Host?.CallFunction2("log2", GetMenuName(), line ?? "");

		/// <summary>Names the channel in the host's menus: its display name, else the menu name; escapeAmpersand doubles '&amp;' so it shows.</summary>
		protected void SetChannelDisplayName(string menuName, Channel channel, bool escapeAmpersand)
		{
			var name = string.IsNullOrEmpty(channel.DisplayName) ? menuName : channel.DisplayName;
			channel.DisplayName = escapeAmpersand ? name.Replace("&", "&&") : name;
		}

		#endregion


		#region Loading

		protected void txtUsername_Validated(object sender, EventArgs e)
		{
			if (fetchChannels && FetchChannelsOnUsernameInput && !RequiresLogin && !programmaticChange)
				FetchChannels2();
		}

		protected void cboCodec_SelectedIndexChanged(object sender, EventArgs e)
		{
			cboMode.Enabled = cboCodec.SelectedIndex >= 0;
		}

		protected void ShowLoadingIndicator()
		{
			lblLoading.Visible = true;
			UseWaitCursor = true;
		}

		protected void HideLoadingIndicator()
		{
			lblLoading.Visible = false;
			UseWaitCursor = false;
		}

		#endregion

		#region Saving

		/// <summary>Validates the form, saves it into the channel and reports whether it may close.</summary>
		public virtual bool ValidateAndSave(bool isBwTesting, bool isClosing = false)
		{
			if (!OnBeforeValidate(isBwTesting) || !ChannelIsValid2(isBwTesting))
				return false;
			SetChannelFromUi();
			if (!OnAfterValidate(isBwTesting))
				return false;
			OnBeforeSave();
			Save(isBwTesting);
			OnAfterSave();
			return true;
		}

		protected virtual bool OnBeforeValidate(bool isBwTesting) => OnBeforeValidate();

		protected bool OnBeforeValidate() => true;

		/// <summary>The form's own checks: a name, and a stream key where the channel does not sign in.</summary>
		protected virtual bool ChannelIsValid2(bool isBwTesting)
		{
			var message = string.IsNullOrWhiteSpace(ChannelNameOverride ?? txtName.Text) && string.IsNullOrWhiteSpace(_serviceName) ? GetLocalizedText("ChannelNameIsEmpty")
				: RequiresLogin && string.IsNullOrEmpty(txtPassword.Text) ? GetLocalizedText("StreamKeyIsEmpty")
				: null;
			if (message == null)
				return true;
			frmMessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return false;
		}

		protected virtual bool OnAfterValidate(bool isBwTesting) => true;

		/// <summary>The channel's name when the add-in sets it; null to take the name box.</summary>
		protected virtual string ChannelNameOverride => null;

		/// <summary>Writes the form into the channel.</summary>
		protected virtual void SetChannelFromUi()
		{
			var channel = Channel;
			channel.ServiceName = _serviceName ?? channel.ServiceName;
			channel.Name = ChannelNameOverride ?? (string.IsNullOrWhiteSpace(txtName.Text) ? channel.Name ?? _serviceName : txtName.Text.Trim());
			channel.Description = txtDescription.Text;
			channel.Username = txtUsername.Text;
			if (!RequiresLogin)
			{
				channel.Password = txtPassword.Text;
				channel.RtmpUrl = txtRtmpUrl.Text;
				channel.StreamName = txtStreamName.Text;
			}
			if (cboStreamChannel.SelectedItem is KeyValuePair<string, string> streamChannel)
			{
				channel.StreamChannel = streamChannel.Key;
				channel.Link = streamChannel.Value;
			}
			channel.RecordStream = chkRecordStream.Checked;
			channel.Delay = (int)numStreamDelay.Value;
			channel.VideoWidth = _videoWidth;
			channel.VideoHeight = _videoHeight;
			channel.DontUseDefaultMixerResolution = _videoWidth != 0 || _videoHeight != 0;
			channel.MaxBitrate = channel.BufferSize = ((int)numMaxBitrate.Value).ToString(CultureInfo.InvariantCulture) + "k";
			channel.CBR = cboMode.SelectedIndex == 1 ? "0" : cboMode.SelectedIndex == 2 ? "2" : "1";
			if (SelectedCodecKey != null)
				channel.VCodec = SelectedCodecKey;
			if (cboAudioFormat.SelectedItem is KeyValuePair<string, string> format)
			{
				var parts = format.Key.Split('|');
				channel.AudioFormat = parts[0];
				channel.AudioFormat2 = parts[2];
			}
			if (int.TryParse(cboAudioBitrate.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var audioKbit))
				channel.ABitRate = UseKbitAudioRate ? audioKbit.ToString(CultureInfo.InvariantCulture) : (audioKbit * 1000).ToString(CultureInfo.InvariantCulture);
		}

		protected virtual void OnBeforeSave()
		{
		}

		/// <summary>Saves the channel; a channel validated for a bandwidth test is not saved.</summary>
		protected virtual void Save(bool isBwTesting)
		{
			if (!isBwTesting)
				Save();
		}

		/// <summary>The channel is kept by the host once the form closes with OK.</summary>
		protected virtual void Save()
		{
		}

		protected virtual void OnAfterSave()
		{
		}

		#endregion

		#region Streaming

		protected virtual bool OnBeforeTestBandwidth3(TestBandwidthDialogOptions options) => true;

		protected virtual bool OnAfterTestBandwidth3(TestBandwidthDialogOptions options) => true;

		/// <summary>
		/// The bandwidth test (the "Test bandwidth" label or the add-in's button): the add-in's before-test hooks and the
		/// form's checks as for a test, then the host tests the channel (through the add-in's start with the test flag
		/// set, then a moment of data to that ingest), the after-test hooks run and the rate (or that there is none) is
		/// shown.
		/// </summary>
		public virtual void TestBandwidth()
		{
			var options = new TestBandwidthDialogOptions();
			if (!OnBeforeTestBandwidth3(options) || !ValidateAndSave(true) || !OnBeforeTestBandwidth2())
				return;
			double? kbps;
			try
			{
				kbps = Host.CallFunction2("testbandwidth", this, options.UseChannelPropsFromParentForm ? Channel : Channel.Clone()) as double?;
			}
			finally
			{
				OnAfterTestBandwidth2();
				OnAfterTestBandwidth3(options);
			}
			var result = kbps.HasValue ? string.Format(CultureInfo.InvariantCulture, "Bandwidth: {0:0} kbit/s", kbps.Value) : "The bandwidth test could not start.";
			frmMessageBox.Show(this, result, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		protected void _btnTestBwClickHandler(object sender, EventArgs e) => TestBandwidth();

		protected virtual bool OnBeforeTestBandwidth2() => true;

		protected virtual bool OnAfterTestBandwidth2() => true;

		/// <summary>Whether port 443 (the secure ingest and sign-in port) is reachable; the host has no firewall check here.</summary>
		protected bool CheckPort443(bool showPromptIfClosed) => true;

		#endregion

		static int ModeIndex(string cbr) => cbr == "0" ? 1 : cbr == "2" ? 2 : 0;

		static int Kbit(string value, int fallback)
		{
			var digits = new string((value ?? "").TakeWhile(char.IsDigit).ToArray());
			return int.TryParse(digits, out var n) ? n : fallback;
		}
	}
}
