// Stand-in for the host SDK's properties form of the services that sign in with an account and
// follow the service's encoding rules (BriviRa.StreamingSdk.SocialChannelProps1): the plain form
// with what those add-ins use besides. Its hooks run in this order: the encoder's extra settings,
// the summary of the encoding settings (OnAfterPositionVesTable) once loaded; audio changes
// (OnAudioFormatChanged, OnAudioBitrateChanged); the encoding settings dialog (Configure: the
// resolutions the encoder supports merged with the add-in's, OnVideoEncodingConfigBeforeShowDialog,
// the dialog, whose Reset asks OnVideoEncodingReconfigClick, then OnVideoEncodingConfigAfterShowDialog);
// and the bandwidth test (validate, OnBeforeTestBandwidth2, the host's test, OnAfterTestBandwidth2).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using QuameLix.ControlLibrary;

namespace BriviRa.StreamingSdk
{
	public class SocialChannelProps1 : ChannelPropsForm1
	{
		protected Label lblAudioEncoding, lblNBuffer2, lblNFPS, lblNMaxKeyint2, lblStrictCBR;
		protected Button btnConfigure;
		protected ToolTip toolTip1 = new ToolTip();

		/// <summary>The waiting window shown while the user signs in in the browser.</summary>
		protected CefForm cefExternalAuth;

		/// <summary>The tool tip the form's controls use.</summary>
		protected ToolTip TooltipControl { get; set; }

		/// <summary>The accounts signed in with this service.</summary>
		protected ServicePropertiesList ServiceProfiles { get; } = new ServicePropertiesList();

		/// <summary>The selected encoder's extra settings ("key:value&amp;..."), kept in the channel's codec commands.</summary>
		protected string _preset = "";

		/// <summary>Each encoder's own extra settings, by its place in cboCodec ("" until set).</summary>
		protected readonly CodecPresets _customPreset = new CodecPresets();

		public class CodecPresets
		{
			readonly Dictionary<int, string> presets = new Dictionary<int, string>();

			public string this[int index]
			{
				get => presets.TryGetValue(index, out var preset) && preset != null ? preset : "";
				set => presets[index] = value;
			}
		}

		/// <summary>The audio encoders offered, key to name.</summary>
		protected Dictionary<string, string> AudioCodecs = new Dictionary<string, string> { { "aac", "AAC" }, { "libspeexext", "Speex" } };

		protected string vCodecKey => SelectedCodecKey ?? "";
		protected bool isAV1 => vCodecKey == Channel.AV1NVencExtEncoderKey || vCodecKey == Channel.AV1QuickSync2ExtEncoderKey || vCodecKey == Channel.AV1AMDExtEncoderKey;
		protected bool isQS => vCodecKey == Channel.QuickSyncExtEncoderKey;
		protected bool isQS2 => vCodecKey == Channel.QuickSync2ExtEncoderKey;
		protected bool isQS2Hevc => vCodecKey == Channel.QuickSyncHevcEncoderKey;
		protected bool isVCE => vCodecKey == Channel.VideoCodecEngineExtEncoderKey || vCodecKey == Channel.VideoCodecEngine2ExtEncoderKey;

		/// <summary>The resolutions the last encoding settings dialog offered; the first is the stage's own (0 x 0).</summary>
		ResolutionList offeredResolutions = new ResolutionList();

		/// <summary>The sizes the encoders support.</summary>
		static readonly int[][] EncoderResolutions =
		{
			new[] { 640, 360 }, new[] { 854, 480 }, new[] { 960, 540 }, new[] { 1280, 720 }, new[] { 1600, 900 }, new[] { 1920, 1080 }, new[] { 2560, 1440 }, new[] { 3840, 2160 },
		};

		public SocialChannelProps1()
		{
			lblStrictCBR = Add(pnlStrictCBR, new Label { Name = "lblStrictCBR" });
			lblNBuffer2 = Add(pnlNBuffer, new Label { Name = "lblNBuffer2" });
			lblNFPS = Add(pnlNFPS, new Label { Name = "lblNFPS" });
			lblNMaxKeyint2 = Add(pnlNMaxKeyint, new Label { Name = "lblNMaxKeyint2" });
			lblAudioEncoding = Add(grpAudioEncoding, new Label { Name = "lblAudioEncoding", Visible = false });
			btnConfigure = Add(grpVideoEncoding, new Button { Name = "btnConfigure", Text = "Configure...", Location = new Point(380, 15), AutoSize = true });
			btnConfigure.Click += (s, e) => ShowVideoEncodingConfig();
			cboAudioFormat.SelectedIndexChanged += (s, e) => OnAudioFormatChanged(s, new CancelEventArgs());
			cboAudioBitrate.SelectedIndexChanged += (s, e) => OnAudioBitrateChanged(s, new CancelEventArgs());
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			PositionVesTable();
		}

		protected override void SetChannelToUi()
		{
			_preset = Channel.CodecCommands ?? "";
			base.SetChannelToUi();
		}

		protected override void SetChannelFromUi()
		{
			base.SetChannelFromUi();
			Channel.CodecCommands = _preset;
		}

		/// <summary>Fills the summary of the encoding settings (resolution, frame rate, keyframes, buffer).</summary>
		void PositionVesTable()
		{
			lblNVResolution.Text = ResolutionText(_videoWidth, _videoHeight);
			lblNVFPS.Text = string.IsNullOrEmpty(Channel.Framerate) ? "Stage" : Channel.Framerate;
			lblNVKeyint.Text = Channel.KeyInt;
			lblNVBuffer.Text = ((int)numMaxBitrate.Value * MaxBitrateToBufferSizeMultiplier).ToString(CultureInfo.InvariantCulture);
			OnAfterPositionVesTable();
		}

		/// <summary>A resolution as the form shows it: "Stage" for 0 x 0 (the stage's own size), else "width x height".</summary>
		static string ResolutionText(int width, int height) => width == 0 && height == 0 ? "Stage" : $"{width} x {height}";

		protected virtual void OnAfterPositionVesTable()
		{
		}

		protected virtual void OnAudioFormatChanged(object sender, CancelEventArgs e)
		{
		}

		/// <summary>Fills the combo box with the audio encoders offered.</summary>
		protected void FillAudioCodecList(ComboBox comboBox)
		{
			var selected = comboBox.SelectedItem as string;
			comboBox.Items.Clear();
			foreach (var codec in AudioCodecs.Keys)
				comboBox.Items.Add(codec);
			comboBox.SelectedItem = selected != null && AudioCodecs.ContainsKey(selected) ? selected : AudioCodecs.Keys.FirstOrDefault();
		}

		/// <summary>The resolutions offered: the encoder's list as it comes (the add-in may narrow it); the first is the stage's own.</summary>
		protected virtual ResolutionList MergeSupportedResolutions(ResolutionList codecSupportedResolutions) => codecSupportedResolutions;

		/// <summary>The size of the offered resolution at the index (0 x 0: the stage's).</summary>
		protected override void GetResolutionValues(int index, ref int width, ref int height)
		{
			if (index < 0 || index >= offeredResolutions.Count)
				return;
			width = offeredResolutions[index].Width;
			height = offeredResolutions[index].Height;
		}

		/// <summary>The encoding settings dialog: resolution, frame rate, keyframes, buffer.</summary>
		protected void ShowVideoEncodingConfig()
		{
			var supported = new ResolutionList { new Resolution { Width = 0, Height = 0 } };
			foreach (var size in EncoderResolutions)
				supported.Add(new Resolution { Width = size[0], Height = size[1] });
			offeredResolutions = MergeSupportedResolutions(supported);
			using (var vec = new VideoEncodingConfig())
			{
				foreach (var r in offeredResolutions)
					vec.cboResolution.Items.Add(ResolutionText(r.Width, r.Height));
				vec.cboResolution.SelectedIndex = Math.Max(0, offeredResolutions.FindIndex(r => r.Width == _videoWidth && r.Height == _videoHeight));
				vec.ReconfigClick += OnVideoEncodingReconfigClick;
				OnVideoEncodingConfigBeforeShowDialog(vec);
				if (vec.ShowDialog(this) != DialogResult.OK)
					return;
				OnVideoEncodingConfigAfterShowDialog(vec);
			}
			PositionVesTable();
		}

		/// <summary>The dialog closed with OK: the resolution it gives is the channel's.</summary>
		protected override void OnVideoEncodingConfigAfterShowDialog(VideoEncodingConfig vec)
		{
			GetResolutionValues(vec.cboResolution.SelectedIndex, ref _videoWidth, ref _videoHeight);
		}

		/// <summary>The dialog's Reset (the encoder's settings found anew); cancel to keep them.</summary>
		protected virtual void OnVideoEncodingReconfigClick(object sender, CancelEventArgs e)
		{
		}

		/// <summary>The bandwidth test's result of the last test (kbit/s), or null.</summary>
		public double? BandwidthKbps { get; private set; }

		/// <summary>
		/// The bandwidth test of this form: the form is validated for it, the add-in sets up the stream (the channel's
		/// address is the test's), the host's bandwidth test measures it, the add-in cleans up.
		/// </summary>
		public override void TestBandwidth()
		{
			if (!ValidateAndSave(true))
				return;
			BandwidthKbps = null;
			try
			{
				if (OnBeforeTestBandwidth2())
					BandwidthKbps = Host.StartBWTest(Channel, 200, 5000, 250, 1000, null, null).AvgSendKilobitsPerSecond;
			}
			finally
			{
				OnAfterTestBandwidth2();
			}
			lblTestBW.Text = BandwidthKbps > 0 ? BandwidthKbps.Value.ToString("0", CultureInfo.InvariantCulture) + " kbps" : "Test failed";
		}
	}
}
