using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Linq.Expressions;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.Web;
using System.Runtime.InteropServices;

using Newtonsoft.Json;

using QuameLix.ControlLibrary.Extensions;
using QuameLix.CommonUtils;
using QuameLix.Localization.Localize;

using BriviRa.Quamelix.AddinFramework.Classes;

namespace BriviRa.Quamelix.AddinFramework
{
    [Serializable]
    public class Channel
    {
		#region const

		public const string InternalX264Presets2 = @"(ultrafast,ultrafast|superfast,superfast|veryfast,veryfast|faster,faster|fast,fast|medium,medium|slow,slow|slower,slower|veryslow,veryslow|placebo,placebo)";
		public const string InternalX264Presets = @"^" + InternalX264Presets2 + @"$";
		
		public const string InternalNVENCPresets = @"(Default,DEFAULT|High Performance,HP|High Quality,HQ|Low Latency,LOW_LATENCY_DEFAULT|Low Latency High Performance,LOW_LATENCY_HP|Low Latency High Quality,LOW_LATENCY_HQ|Bluray,BD)";
		public const string InternalNVENCStreamPresets = @"(Performance,HP|Quality,DEFAULT|Max Quality,HQ)";
		public const string InternalNVENCStreamPresetsV12 = @"(P1,P1|P2,P2|P3,P3|P4,P4|P5,P5|P6,P6|P7,P7)";
		
		private const int MAX_PATH = 260;

        private const string PreInstalled = "preinst";

		public const string RTMP_DelayName = "rtmp_delay";
		public const string RTMP_2chName = "rtmp_2ch";

		public const string X264EncoderName = "x264";
        public const string X264EncoderKey = "libx264ext";

		public const string QuickSyncExtEncoderName = "Quick Sync H.264";
		public const string QuickSyncExtEncoderKey = "libh264qsext";
		public const string QuickSync2ExtEncoderKey = "libh264qs2ext";
		public const string QuickSync2ExtEncoderKey_HwCodec = "qsv";

		public const string QuickSyncHevcEncoderName = "Quick Sync H.265";
		public const string QuickSyncHevcEncoderKey = "libhevcqs2ext";
		public const string QuickSyncHevcEncoderKey_HwCodec = "qshevc";
		
		public const string AV1QuickSyncExtEncoderName = "Quick Sync AV1";
		public const string AV1QuickSync2ExtEncoderKey = "libav1qs2ext";
		public const string AV1QuickSync2ExtEncoderKey_HwCodec = "qsav1";
		
		public const string VideoCodecEngineExtEncoderName = "AMD VCE H.264";
		public const string VideoCodecEngineExtEncoderKey = "libh264vceext";
		public const string VideoCodecEngine2ExtEncoderKey = "libh264vce2ext";
		public const string VideoCodecEngine2ExtEncoderKey_HwCodec = "vce2";
		
		public const string VCEHevcEncoderName = "AMD VCE H.265";
		public const string VCEHevcEncoderKey = "libhevcvce2ext";
		public const string VCEHevcEncoderKey_HwCodec = "vcehevc";

		public const string NVENCExtEncoderName = "NVENC H.264";
		public const string NVENCExtEncoderKey = "libh264nvext";
		public const string NVENCExtEncoderKey_HwCodec = "nvenc";
		public const string NVENCExtEncoderKey_HwCodec2 = "nvh264";

		public const string NVENCHevcEncoderName = "NVENC H.265";
		public const string NVENCHevcEncoderKey = "libhevcnvext";
		public const string NVENCHevcEncoderKey_HwCodec = "nvhevc";
		
		public const string AV1NVencExtEncoderName = "NVENC AV1";
		public const string AV1NVencExtEncoderKey = "libav1nvext";
		public const string AV1NVencExtEncoderKey_HwCodec = "nvav1";

		public const string AV1AMDExtEncoderName = "AMD VCE AV1";
		public const string AV1AMDExtEncoderKey = "libav1vce2ext";
		public const string AV1AMDExtEncoderKey_HwCodec = "vceav1";

		public const string AVerMediaHwCaptureFilterName = "AVerMedia HD Capture C985";
		public const string AVerMediaHwCaptureFilterNameP = "AVerMedia C875 Capture";

		public const string AVerMediaHwEncoderName = "AVerMedia H.264 Encoder";
		public const string AVerMediaHwEncoderNameP = "AVerMedia C875 H264 Encoder";
		public const string AVerMediaHwEncoderKey = "libh264aver";
		public const int AverMediaHwEncoderMaxBitrate = 20000;
		public const int AverMediaHwEncoderMinBitrate = 300;

		private const string exRateControlMode = "ex:rateControlMode";
		public const string VideoCodecEngineExProfileDefault = "77";
		public const string QuickSyncExProfileDefault = "100";
		public const string NVENCExProfileDefault = "100";

		public const string NdiChannelName = "XBC_NDIStream";

		#endregion

		#region class

		public static sbyte rtmp_h264opt = 1;

        public string FlashUserAgent
		{
			get { return GetRtmpConfig("rtmp_flashver"); }
			internal set { SetRtmpConfig("rtmp_flashver", value); }
		}

		public class RtmpConfig {

			public const string SkipStreamChannelCheck = "SkipStreamChannelCheck";
			public const string RenderDevId = "RenderDevId";
			public const string RenderDevId2 = "RenderDevId2";
			public const string RenderDevFormat = "RenderDevFormat";
			public const string RenderClsId = "RenderClsId";
			public const string SaveAnnounceCreds = "SaveAnnounceCreds";
			public const string UseFtl = "useFtl";
			public const string RtmpConfig_OptimizeYT = "optimizeYT";
			public const string RtmpConfig_Opt_SegConv = "opt_segconv";
			public const string RtmpConfig_FlashVer = "rtmp_flashver";
			public const string RtmpConfig_Username = "rtmp_user";
			public const string RtmpConfig_Password = "rtmp_pwd";
			public const string RtmpConfig_NIC = "rtmp_nic";
			public const string RtmpConfig_ForceNIC = "rtmp_forcenic";
			public const string RtmpConfig_DefaultMaxBitrate = "DefaultMaxBitrate";
			public const string RtmpConfig_BwMsgSize = "rtmp_bwmsgsize";
			public const string IsRecordingFilePathSet = "IsRecordingFilePathSet";
			public const string SkipStreamMonitor = "SkipStreamMonitor";
			public const string SkipCheckStreamVsStageResolutionFps = "SkipCheckStreamVsStageResolutionFps";
			public const string IsCpuTestRecordingFile = "IsCpuTestRecordingFile";
			public const string SkipUpdateCaption = "SkipUpdateCaption";
			public const string IsCreatedFromQuery = "IsCreatedFromQuery";
			public const string TargetSceneId = "TargetSceneId";
			public const string EnhancedBroadcasting = "enhbroadcast";
			public const string EnhancedBroadcasting_MaximumBitrateAuto = "enhbroadcast_maxbitrate_auto";
			public const string EnhancedBroadcasting_MaximumBitrate = "enhbroadcast_maxbitrate";
			public const string EnhancedBroadcasting_ReservedEncoderSessionsAuto = "enhbroadcast_resencsessions_auto";
			public const string EnhancedBroadcasting_ReservedEncoderSessions = "enhbroadcast_resencsessions";
			public const string EnhancedBroadcasting_Multicanvas = "enhbroadcast_multicanvas";
			public const string MultitrackVideo = "multitrack_video";
			public const string MultitrackVideo_MaximumBitrateAuto = "multitrack_video_maxbitrate_auto";
			public const string MultitrackVideo_MaximumBitrate = "multitrack_video_maxbitrate";
			public const string MultitrackVideo_ReservedEncoderSessionsAuto = "multitrack_video_resencsessions_auto";
			public const string MultitrackVideo_ReservedEncoderSessions = "multitrack_video_resencsessions";
		    public const string RtmpConfig_OptBpmVideo = "opt_bpmvideo";
		    public const string RtmpConfig_UseRtmpsUrl = "use_rtmps_url";
            public const string YouTubeDualFormatVerticalStreamKey = "verticalStreamKey";
		}

		public class RecordingFileTypes {
			public const string Flv = "flv";
			public const string Mp4 = "mp4";
			public const string Mov = "mov";
			public const string Avi = "avi";
			public const string RenderDev = "renderdev";
			public const string RenderClsId = "renderclsid";
			public const string Ftl = "ftl";
			public const string RtpMpegTs = "rtp_mpegts";
			public const string MpegTs = "mpegts";
			public const string Rtsp = "rtsp";
		}

		public class ServiceTypes {
			public const string RTMP = "rtmp";
			public const string WHIP = "whip";
			public const string SRT = "srt";

            public const string Default = RTMP;
			public const string RTSP = "rtsp";
		}

		public class CodecCapProps {
			public CodecCapProps() {}
			public int? MaxBFrames { get; set; }
			public int? SupportBFrames { get; set; }
			public int? SupportTemporalAQ { get; set; }
			public int? SupportLookahead { get; set; }
        }

		#endregion

		public Channel ()
		{
			CodecCaps = new CodecCapProps ();
		}

		public string PluginVersion { get; set; }

		public string CodecCommands { get; set; }

		public string CodecCommandsCustom { get; set; }

		public string[] X264Presets { get; set; }

		public string[] NVENCPresets { get; set; }

        public string ServiceName { get; set; }

		public string Name { get; set; }

		public string DisplayName { get; set; }

		public string Description { get; set; }
		
		public string RtmpUrl { get; set; }

		public string PreferredRtmpUrl { get; set; }
		
		public string StreamName { get; set; }

		public string ServiceType { get; set; }

		public string ServerUrl { get; set; }

		public string BandwidthTestLogfile {
			get {
				var dir = System.IO.Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "XSplit\\" + StaticClass.ProductNameShort, ChannelList.UserMail);
				var name = $"bwtestlogs [{(global::QuameLix.CommonUtils.Utils.ReplaceInvalidPathFileCharacters (Name, "_"))}].txt";
				string pathF = System.IO.Path.Combine (dir, name);
				if (pathF.Length > MAX_PATH) {
					pathF = pathF.Substring (0, MAX_PATH - 6) + ".txt";
				}
				return pathF;
			}
		}

		internal string Directory { get; set; }

		public string Link { get; set; }
		
		public string Preset { get; set; }
		
		public string Framerate { get; set; }
		
		public string Frametime { get; set; }
		
		public string FrametimeMode { get; set; }
		
		public string VBitRate { get; set; }
		
		public string ABitRate { get; set; }
		
		private string _quality;
        public string Quality
		{
			get
			{
				return CBR == "0" ? _quality : "";
			}
			set { _quality = value; }
		}
		
		private string _vCodec;
        public string VCodec {
			get { return _vCodec ?? (_vCodec = ""); }
			set { _vCodec = value; }
		}

		public string Username { get; set; }

		public string Password { get; set; }

		public string StreamChannel { get; set; }

        public string AudioFormat { get; set; }
        public string AudioFormat2 { get; set; }
		public int VideoWidth { get; set; }
		public int VideoHeight { get; set; }
		public string AspectMode { get; set; }

		public bool RecordStream { get; set; }
        public string RecordingFileType { get; set; }

		#region vars

		public string MaxBitrate { get; set; }

		public string BufferSize { get; set; }

		public string BufferTime { get; set; }

		public string ExtraPropsXml { get; set; }

		private Dictionary<string, string> _extraConfig = null;
		protected Dictionary<string, string> ExtraConfig {
			get {
				return _extraConfig ?? (_extraConfig = new Dictionary<string, string>());
			}
		}

		private bool _dontUseDefaultMixerResolution;
		public bool DontUseDefaultMixerResolution {
			get {
				return (SaveVideoSize || _dontUseDefaultMixerResolution) && VideoHeight > 0 && VideoWidth > 0;
			}
			set { _dontUseDefaultMixerResolution = value; }
		}

		private static bool? saveVideoSize = null;
		internal static bool SaveVideoSize {
			get {
				return (bool)(saveVideoSize ?? (saveVideoSize = StaticClass.CheckConfig("SAVEVIDEOSIZE", "savevideosize", true)));
			}
		}
		
		private bool _dontUseDefaultMixerFPS;
		public bool DontUseDefaultMixerFPS {
			get {

				if (SaveVideoFps || _dontUseDefaultMixerFPS) {
					_dontUseDefaultMixerFPS = !string.IsNullOrEmpty (Frametime);
					if (_dontUseDefaultMixerFPS) {
						int tmp;
						_dontUseDefaultMixerFPS = int.TryParse (Frametime, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out tmp) && tmp > 0;
					}
				}
				return _dontUseDefaultMixerFPS;
			}
			set { _dontUseDefaultMixerFPS = value; }
		}

		private static bool? saveVideoFps = null;
		internal static bool SaveVideoFps {
			get {
				return (bool)(saveVideoFps ?? (saveVideoFps = StaticClass.CheckConfig("SAVEVIDEOFPS", "savevideofps", true)));
			}
		}

		private string _aCodec;
        public string ACodec {
			get {
				return _aCodec ?? (_aCodec = "");
			}
			set { _aCodec = value; }
		}
		
		internal string[] CommandsFiles { get; set; }

		public int Delay { get; set; }

		public short RunState {get; set;}

		public DateTime StoppedWithDelayTime {get; set;}

		public int DelayTime {get; set;}

		internal string Token { get; set; }

		private string _rebroadcastChannels = null;
		internal string RebroadcastChannels {
			get { return _rebroadcastChannels ?? (_rebroadcastChannels = ""); }
			set { _rebroadcastChannels = value; }
		}

		public string HotkeyXml { get; set; }

		public string AdsHotkeysXml { get; set; }

		public int ResizeEx { get; set; }

		public string CBR { get; set; }

		public bool AdaptiveBR { get; set; }

		public bool TwoPass { get; set; }

		public bool LookAhead { get; set; }

		public bool SpatialAQ { get; set; }

		public bool TemporalAQ { get; set; }

		public string KeyInt { get; set; }

		public decimal BFrames { get; set; }

		public CodecCapProps CodecCaps { get; private set; }

		#endregion

	public bool IsPreInstalled {
            get { return GetRtmpConfig(PreInstalled) == "1"; }
            set { SetRtmpConfig(PreInstalled, value ? "1" : ""); }
        }

		public string File { get; set; }

		public static string GetDefaultHotkeyXml (Channel channel)
		{
			var name = channel.Name;
			var dispName = string.IsNullOrWhiteSpace(channel.DisplayName) ? name : channel.DisplayName;
			var xd = new XmlDocument ();
			xd.LoadXml ("<HotKey/>");
			Xml.SetAttribute (xd, xd.FirstChild, "name", Xml.XmlEscape ("Broadcaster_ToggleBroadcast_" + name));
			Xml.SetAttribute (xd, xd.FirstChild, "desc", Xml.XmlEscape (string.Format (global::QuameLix.Localization.Localize.Localizer.GetLocalizedText ("BroadcasterToggleBroadcast", "Start/stop {0} broadcast"), dispName)));
			return xd.OuterXml;
		}

		public string GetDefaultHotkeyXml ()
		{
			return GetDefaultHotkeyXml (this);
		}

		public static string GetVideoCodecName (string key)
		{
			switch (key) {
			case AV1QuickSync2ExtEncoderKey:
				return AV1QuickSyncExtEncoderName;
            case QuickSyncExtEncoderKey:
            case QuickSync2ExtEncoderKey:
				return QuickSyncExtEncoderName;
			case QuickSyncHevcEncoderKey:
				return QuickSyncHevcEncoderName;
			case VideoCodecEngineExtEncoderKey:
			case VideoCodecEngine2ExtEncoderKey:
				return VideoCodecEngineExtEncoderName;
			case VCEHevcEncoderKey:
				return VCEHevcEncoderName;
			case NVENCExtEncoderKey:
				return NVENCExtEncoderName;
			case NVENCHevcEncoderKey:
				return NVENCHevcEncoderName;
			case AV1NVencExtEncoderKey:
				return AV1NVencExtEncoderName;
			case AV1AMDExtEncoderKey:
				return AV1AMDExtEncoderName;
			case AVerMediaHwEncoderKey:
				return AVerMediaHwEncoderName;
			default:
				if (key.Contains (X264EncoderKey))
					return X264EncoderName;
				if (key.Contains (AV1NVencExtEncoderKey))
					return AV1NVencExtEncoderName;
				if (key.Contains (AV1QuickSync2ExtEncoderKey))
					return AV1QuickSyncExtEncoderName;
				if (key.Contains (AV1AMDExtEncoderKey))
					return AV1AMDExtEncoderName;
				if (key.Contains (QuickSyncExtEncoderKey) || key.Contains (QuickSync2ExtEncoderKey))
					return QuickSyncExtEncoderName;
				if (key.Contains (QuickSyncHevcEncoderKey))
					return QuickSyncHevcEncoderName;
				if (key.Contains (NVENCExtEncoderKey))
					return NVENCExtEncoderName;
				if (key.Contains (NVENCHevcEncoderKey))
					return NVENCHevcEncoderName;
				if (key.Contains (VideoCodecEngineExtEncoderKey) || key.Contains (VideoCodecEngine2ExtEncoderKey))
					return VideoCodecEngineExtEncoderName;
				if (key.Contains (VCEHevcEncoderKey))
					return VCEHevcEncoderName;
				return key;
			}
		}

		public static string GetHwcodecName (string key)
		{
			if (VideoCodecEngine2ExtEncoderKey.Equals (key))
				return VideoCodecEngine2ExtEncoderKey_HwCodec;
			else if (VCEHevcEncoderKey.Equals (key))
				return VCEHevcEncoderKey_HwCodec;
			else if (AV1AMDExtEncoderKey.Equals (key))
				return AV1AMDExtEncoderKey_HwCodec;

			else if (NVENCExtEncoderKey.Equals (key))
				return NVENCExtEncoderKey_HwCodec;
			else if (NVENCHevcEncoderKey.Equals (key))
				return NVENCHevcEncoderKey_HwCodec;
			else if (AV1NVencExtEncoderKey.Equals (key))
				return AV1NVencExtEncoderKey_HwCodec;

			else if (AV1QuickSync2ExtEncoderKey.Equals (key))
				return AV1QuickSync2ExtEncoderKey_HwCodec;
			else if (QuickSync2ExtEncoderKey.Equals (key))
				return QuickSync2ExtEncoderKey_HwCodec;
			else if (QuickSyncHevcEncoderKey.Equals (key))
				return QuickSyncHevcEncoderKey_HwCodec;
			
			return null;
		}

		public static string GetVideoCodecKey (string hwcodec)
		{
			if (VideoCodecEngine2ExtEncoderKey_HwCodec.Equals (hwcodec))
				return VideoCodecEngine2ExtEncoderKey;
			else if (VCEHevcEncoderKey_HwCodec.Equals (hwcodec))
				return VCEHevcEncoderKey;
			else if (AV1AMDExtEncoderKey_HwCodec.Equals (hwcodec))
				return AV1AMDExtEncoderKey;

			else if (NVENCExtEncoderKey_HwCodec.Equals (hwcodec) || NVENCExtEncoderKey_HwCodec2.Equals(hwcodec))
				return NVENCExtEncoderKey;
			else if (NVENCHevcEncoderKey_HwCodec.Equals (hwcodec))
				return NVENCHevcEncoderKey;
			else if (AV1NVencExtEncoderKey_HwCodec.Equals (hwcodec))
				return AV1NVencExtEncoderKey;

			else if (AV1QuickSync2ExtEncoderKey_HwCodec.Equals (hwcodec))
				return AV1QuickSync2ExtEncoderKey;
			else if (QuickSync2ExtEncoderKey_HwCodec.Equals (hwcodec))
				return QuickSync2ExtEncoderKey;
			else if (QuickSyncHevcEncoderKey_HwCodec.Equals (hwcodec))
				return QuickSyncHevcEncoderKey;

			return null;
		}

		public XmlDocument ToXmlDocument()
		{
			XmlDocument xdMain = new XmlDocument ();
			xdMain.LoadXml ("<channel><configuration><video codec=\"\" framerate=\"\" /><audio bitrate=\"\" /></configuration></channel>");

			XmlNode xn = xdMain.SelectSingleNode("channel");

			Utils.SetAttribute (xdMain, xn, "pluginVersion", PluginVersion);
            Utils.SetAttribute (xdMain, xn, "serviceName", ServiceName);
            Utils.SetAttribute(xdMain, xn, "name", Name.Trim());
            Utils.SetAttribute(xdMain, xn, "displayName", string.IsNullOrEmpty(DisplayName) ? Name.Trim() : DisplayName.Trim());
			Utils.SetAttribute (xdMain, xn, "description", Description);
			Utils.SetAttribute (xdMain, xn, "rtmpUrl", RtmpUrl);
            Utils.SetAttribute(xdMain, xn, "serviceType", ServiceType);
            Utils.SetAttribute(xdMain, xn, "serverUrl", ServerUrl);
			if (!string.IsNullOrEmpty (PreferredRtmpUrl))
				Utils.SetAttribute (xdMain, xn, "preferredRtmpUrl", PreferredRtmpUrl);
			Utils.SetAttribute (xdMain, xn, "streamName", StreamName);
			Utils.SetAttribute (xdMain, xn, "link", Link);
			Utils.SetAttribute (xdMain, xn, "username", Username);
			Utils.SetAttribute (xdMain, xn, "password", Password);
			Utils.SetAttribute (xdMain, xn, "channel", string.IsNullOrEmpty(StreamChannel) ? "" : StreamChannel.Trim());

			if (CBR == null || CBR == "") CBR = "0";
			if (CBR == "2" ||
				(!string.IsNullOrEmpty (CodecCommands) && Regex.IsMatch (CodecCommands, "nal-hrd:cbr", RegexOptions.IgnoreCase))) {
				SetRtmpConfig ("rtmp_maxlat", "0");
				SetRtmpConfig ("rtmp_h264opt", rtmp_h264opt >= 0 ? rtmp_h264opt.ToString() : null);
			} else {
				SetRtmpConfig ("rtmp_maxlat", null);
				SetRtmpConfig ("rtmp_h264opt", null);
			}

			if (ExtraConfig.Count > 0)
				Utils.SetAttribute (xdMain, xn, "extraConfig", GetExtraConfig (false));

			if(!string.IsNullOrEmpty(Directory))
				Utils.SetAttribute (xdMain, xn, "directory", Directory);

			XmlNodeList nds;
			XmlNode nd;
			nds = xn.SelectNodes ("configuration/video");
			nd = nds.Item (0);

			StringBuilder sbCodec = new StringBuilder ();

			float vFramerate;
			float.TryParse (Frametime, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out vFramerate);

			float vKeyint;

			bool isLocalRecording = ServiceName.Equals ("LocalRecording", StringComparison.InvariantCultureIgnoreCase);

			bool isAV1Nv = Regex.IsMatch (VCodec, AV1NVencExtEncoderKey);

			if(string.IsNullOrEmpty(CodecCommandsCustom))
			{
				cleanupCodecCommands ("name", AVerMediaHwEncoderKey);
				cleanupCodecCommands ("ADAPTERID", $"{NVENCExtEncoderKey}|{NVENCHevcEncoderKey}|{QuickSyncExtEncoderKey}|{QuickSync2ExtEncoderKey}|{QuickSyncHevcEncoderKey}|{AV1QuickSync2ExtEncoderKey}|{AV1NVencExtEncoderKey}|{VideoCodecEngine2ExtEncoderKey}|{VCEHevcEncoderKey}|{AV1AMDExtEncoderKey}");

				if (Regex.IsMatch (VCodec, AVerMediaHwEncoderKey)) {
					sbCodec.Append (AVerMediaHwEncoderKey);
					var xRe = new Regex ("(&ex:name:[^&]+)", RegexOptions.IgnoreCase);
					var xMatch = xRe.Match (CodecCommands);
					var v = xMatch.Value;
					if (!string.IsNullOrEmpty (v))
						sbCodec.Append (v);

					if (!string.IsNullOrEmpty (Frametime))
						sbCodec.Append ("&ex:fps:10000000/" + Frametime);

					if (Utils.IsGopSupported) {
						float vGopsec;
						if (!float.TryParse (GetRtmpConfig ("gopsec"), NumberStyles.Float, NumberFormatInfo.InvariantInfo, out vGopsec))
							vGopsec = 0;
						if (vGopsec > 0) {
							float defVala = 10000000 / vFramerate;
							if (!float.IsInfinity (defVala))
								sbCodec.AppendFormat ("&g:{0}", Math.Round (defVala * vGopsec));
						} else
							sbCodec.AppendFormat ("&g:{0}", 300);
					}
					Utils.SetAttribute (xdMain, nd, "bitrate", Regex.Replace (MaxBitrate, "k", "000", RegexOptions.IgnoreCase));
				} else if (Regex.IsMatch (VCodec, AV1QuickSync2ExtEncoderKey)) {
					if (isLocalRecording)
						RecordingFileType = "mp4";

					sbCodec.Append (VCodec);

					string maxBitrateK = null;
					if (!string.IsNullOrEmpty (MaxBitrate))
						maxBitrateK = Regex.Replace (MaxBitrate, "k", "", RegexOptions.IgnoreCase);
					
					if (!string.IsNullOrEmpty (KeyInt)) {
						if (float.TryParse (KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out vKeyint)) {
							float defVala = 10000000 / vFramerate;
							if (!float.IsInfinity (defVala))
								sbCodec.AppendFormat ("&ex:GopPicSize:{0}", Math.Round (defVala * vKeyint));
						}
					}
					if (!string.IsNullOrEmpty (Frametime))
						sbCodec.Append ("&ex:fps:10000000/" + Frametime);

                    sbCodec.Append("&ex:inmemory:1");

					if (!isLocalRecording) {
						if (!string.IsNullOrEmpty (maxBitrateK))
							sbCodec.Append ("&ex:bitrate:" + maxBitrateK);

						if (!string.IsNullOrEmpty (BufferSize)) {
							string vBufferSize = Regex.Replace (BufferSize, "k", "", RegexOptions.IgnoreCase);
							int intb = 0;
							decimal dsdsd;
							if (decimal.TryParse (vBufferSize, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out dsdsd))
								intb = (int)(dsdsd / 8);
							sbCodec.Append ("&ex:BufferSizeInKB:" + intb.ToString());
						}
						int intbf = 0;
						decimal dsdsds;
						if (decimal.TryParse (maxBitrateK, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out dsdsds))
							intbf = (int)(dsdsds / 8);
						sbCodec.Append ("&ex:InitialDelayInKB:" + intbf.ToString ());
					} else {
						if (!string.IsNullOrEmpty (KeyInt))
							sbCodec.Append ("&ex:MBBRC:16");

						if (!CBR.Equals ("0")) {
							sbCodec.Append ("&ex:rc_method:14");
							if (!string.IsNullOrEmpty (maxBitrateK)) {
								int intbfsss = 0;
								decimal dsdsdss;
								if (decimal.TryParse (maxBitrateK, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out dsdsdss))
									intbfsss = (int)(dsdsdss / 10 * 9);
								sbCodec.Append ("&ex:InitialDelayInKB:" + intbfsss.ToString ());

								sbCodec.Append ("&ex:TargetKbps:" + maxBitrateK);
								sbCodec.Append ("&ex:MaxKbps:" + maxBitrateK);
								sbCodec.Append ("&ex:BufferSizeInKB:" + maxBitrateK);
							}
							if (!string.IsNullOrEmpty (Quality)) {
								sbCodec.Append ("&ex:QVBRQuality:" + Quality);
							}
						}
					}
					if (!string.IsNullOrEmpty (CodecCommands)) {
						sbCodec.Append ("&" + CodecCommands);
					}
					Utils.SetAttribute (xdMain, nd, "codecCommands", CodecCommands);
				} else if (Regex.IsMatch (VCodec, $"{QuickSyncExtEncoderKey}|{QuickSync2ExtEncoderKey}|{QuickSyncHevcEncoderKey}")) {
					sbCodec.Append (VCodec);

					bool bQuickSyncHevc = Regex.IsMatch (VCodec, QuickSyncHevcEncoderKey);

					string maxBitrateK = null;
					if (!string.IsNullOrEmpty (MaxBitrate))
						maxBitrateK = Regex.Replace (MaxBitrate, "k", "", RegexOptions.IgnoreCase);

					if (CBR.Equals ("0")) {
						if (!string.IsNullOrEmpty (maxBitrateK))
							sbCodec.Append ("&ex:maxkbps:" + maxBitrateK);
						if (!string.IsNullOrEmpty (Quality))
							sbCodec.Append ("&ex:bitrate:" + Quality);
					} else {
						if (!string.IsNullOrEmpty (maxBitrateK))
							sbCodec.Append ("&ex:bitrate:" + maxBitrateK);
						if (!string.IsNullOrEmpty (maxBitrateK))
							sbCodec.Append ("&b:" + maxBitrateK + "000");
					}

					if (!string.IsNullOrEmpty (KeyInt)) {
						if (float.TryParse (KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out vKeyint)) {
							float defVala = 10000000 / vFramerate;
							if (!float.IsInfinity (defVala))
								sbCodec.AppendFormat ("&ex:GopPicSize:{0}", Math.Round (defVala * vKeyint));
						}
					}

					if (!string.IsNullOrEmpty (BufferSize)) {
						string vBufferSize = Regex.Replace (BufferSize, "k", "", RegexOptions.IgnoreCase);
						int intb = 0;
						decimal dsdsd;
						if (decimal.TryParse (vBufferSize, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out dsdsd))
							intb = (int)(dsdsd / 8);
						sbCodec.Append ("&ex:BufferSizeInKB:" + intb.ToString());
					}

					sbCodec.AppendFormat ("&ex:profile:{0}", bQuickSyncHevc ? "1" : QuickSyncExProfileDefault);
					sbCodec.Append (string.Format("&ex:GopRefDist:{0}", IsWhipServiceTypeNow ? "1" : "4")); // WHIP specs
					sbCodec.Append ("&ex:BRefType:2");
					
					sbCodec.Append ("&ex:MBBRC:32");
					
					int initialDKB = 0;
					if (decimal.TryParse (maxBitrateK, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decimal deci))
						initialDKB = (int)(deci / 8);
					sbCodec.Append ("&ex:InitialDelayInKB:" + initialDKB.ToString ());

					if (!string.IsNullOrEmpty (CodecCommands))
						sbCodec.Append ("&" + CodecCommands);
					
					Utils.SetAttribute (xdMain, nd, "codecCommands", CodecCommands);
				} else if (Regex.IsMatch (VCodec, $"{VideoCodecEngineExtEncoderKey}|{VideoCodecEngine2ExtEncoderKey}|{VCEHevcEncoderKey}|{AV1AMDExtEncoderKey}")) {
					sbCodec.Append (VCodec);

					bool isVCE2 = Regex.IsMatch (VCodec, VideoCodecEngine2ExtEncoderKey);
					bool isVCEHevc = Regex.IsMatch (VCodec, VCEHevcEncoderKey);
					bool isAV1 = Regex.IsMatch (VCodec, AV1AMDExtEncoderKey);

					var profilePrefix = isAV1 ? "Av1" : (isVCEHevc ? "Hevc" : "");
					if (vFramerate > 0)
						sbCodec.AppendFormat ("&ex:{0}:{1},1", (isAV1 || isVCE2 || isVCEHevc ? $"{profilePrefix}FrameRate" : "encRateControlFrameRateNumerator"), Convert.ToInt32 (Math.Round (10000000 / vFramerate, 0)));

					string maxBitrateK = null;
					if(!string.IsNullOrEmpty(MaxBitrate))
						maxBitrateK = Regex.Replace (MaxBitrate, "k", "", RegexOptions.IgnoreCase);

					if (CBR.Equals ("0")) {
						if (!string.IsNullOrEmpty (maxBitrateK))
							sbCodec.AppendFormat ("&ex:{0}:{1}", isAV1 || isVCE2 || isVCEHevc ? $"{profilePrefix}PeakBitrate" : "encRateControlPeakBitRate", maxBitrateK + "000");
						if (!string.IsNullOrEmpty (Quality))
							sbCodec.AppendFormat ("&ex:{0}:{1}", isAV1 || isVCE2 || isVCEHevc ? $"{profilePrefix}TargetBitrate" : "encRateControlTargetBitRate", Quality + "000");
					} else {
						if (!string.IsNullOrEmpty (maxBitrateK))
							sbCodec.AppendFormat ("&ex:{0}:{1}", isAV1 || isVCEHevc || isVCE2 ? $"{profilePrefix}TargetBitrate" : "encRateControlTargetBitRate", maxBitrateK + "000");
						if (!string.IsNullOrEmpty (maxBitrateK))
							sbCodec.Append ("&b:" + maxBitrateK + "000");

						if (isAV1)
							sbCodec.Append(string.Format("&ex:{0}RateControlMethod:3&ex:{0}FillerData:1", profilePrefix));
						else if (isVCEHevc)
							sbCodec.Append (string.Format ("&ex:{0}RateControlMethod:3&ex:{0}FillerDataEnable:1", profilePrefix));
						else if (isVCE2)
							sbCodec.Append (string.Format ("&ex:{0}RateControlMethod:1&ex:{0}FillerDataEnable:1", profilePrefix));
						else {
							sbCodec.Append ("&ex:encRateControlMethod:3");
						}
					}

					if (!string.IsNullOrEmpty (KeyInt)) {
						if (float.TryParse (KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out vKeyint)) {
							float defVala = 10000000 / vFramerate;
							if (!float.IsInfinity (defVala)) {
								var gop = Math.Round (defVala * vKeyint);
								if (isAV1 | isVCEHevc)
									sbCodec.AppendFormat ("&ex:{0}:{1}", string.Format ("{0}GOPSize", profilePrefix), gop);
								else if (isVCE2)
									sbCodec.AppendFormat ("&ex:{0}:{1}", "IDRPeriod", gop);
								else {
									sbCodec.AppendFormat ("&ex:{0}:{1}", "encIDRPeriod", gop);
									sbCodec.AppendFormat ("&ex:encIPicPeriod:{0}", gop);
								}
							}
						} else {
							sbCodec.AppendFormat ("&ex:{0}:30", isAV1 | isVCEHevc ? string.Format ("{0}GOPSize", profilePrefix) : (isVCE2 ? "IDRPeriod" : "encIDRPeriod"));
						}
					} else {
						sbCodec.AppendFormat ("&ex:{0}:30", isAV1 | isVCEHevc ? string.Format ("{0}GOPSize", profilePrefix) : (isVCE2 ? "IDRPeriod" : "encIDRPeriod"));
					}

					if (!string.IsNullOrEmpty (BufferSize))
						sbCodec.AppendFormat ("&ex:{0}:{1}", isAV1 || isVCE2 || isVCEHevc ? $"{profilePrefix}VBVBufferSize" : "encVBVBufferSize", Regex.Replace (BufferSize, "k", "", RegexOptions.IgnoreCase) + "000");

					sbCodec.AppendFormat ("&ex:{0}:{1}", isVCE2 || isVCEHevc || isAV1 ? $"{profilePrefix}Profile" : "profile", isVCEHevc | isAV1 ? "1" : VideoCodecEngineExProfileDefault);

					sbCodec.AppendFormat ("&ex:{1}HighMotionQualityBoost{2}:{0}", BriviRa.Quamelix.AddinFramework.Classes.StaticClass.VceHmqBoostEnable ? '1' : '0',
						profilePrefix, isAV1 ? "" : "Enable");

					if (isVCE2 && CodecCaps.SupportBFrames == 1) {
						sbCodec.AppendFormat ("&ex:MaxConsecutiveBPictures:{0}" +
							"&ex:BPicturesPattern:{0}",
							(int)BFrames);
						if(BFrames > 0M)
							sbCodec.AppendFormat ("&ex:AdaptiveMiniGOP:1");
					}

					if (!string.IsNullOrEmpty (CodecCommands))
						sbCodec.Append ("&" + CodecCommands);
					
					Utils.SetAttribute (xdMain, nd, "codecCommands", CodecCommands);
				} else if (Regex.IsMatch (VCodec, $"{NVENCExtEncoderKey}|{AV1NVencExtEncoderKey}|{NVENCHevcEncoderKey}")) { // nvenc

					Dictionary<string, string> dictParams = Utils.ParseEncoderParams (VCodec, out string vCodec);
					sbCodec.Append (vCodec);

					if (isAV1Nv & isLocalRecording)
						RecordingFileType = "mp4";

					if (!isLocalRecording) {
						var presetStr = new StringBuilder ();
						if (NVENCPresets != null && NVENCPresets.Length > 0) {
							foreach (var name in NVENCPresets) {
								dictParams ["ex:preset"] = name;
								presetStr.Append ("&" + name);
							}
						}
						Utils.SetAttribute (xdMain, nd, "nvencPresets", presetStr.ToString ());
					}

					string maxBitrateK = null;
					if (!string.IsNullOrEmpty (MaxBitrate))
						maxBitrateK = Regex.Replace (MaxBitrate, "k", "", RegexOptions.IgnoreCase);
					if (int.TryParse (maxBitrateK, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var bitrate) && bitrate > 0) {
						dictParams ["ex:averageBitRate"] = (bitrate*1000).ToString(NumberFormatInfo.InvariantInfo);
					}

					if (CBR.Equals ("0")) {
						if (!string.IsNullOrEmpty (maxBitrateK))
							dictParams ["ex:maxBitRate"] = maxBitrateK + "000";

						if (!isLocalRecording) {
							dictParams [exRateControlMode] = TwoPass ? "32" : "1";
						}
					} else {
						if (!string.IsNullOrEmpty (maxBitrateK)) {
							dictParams ["b"] = dictParams ["ex:maxBitRate"] = dictParams ["ex:averageBitRate"];
						}
						dictParams [exRateControlMode] = TwoPass ? "16" : "2";
						if (CBR == "2")
							dictParams ["ex:enableFillerDataInsertion"] = "1";
					}

					if (!isLocalRecording &&
						(StaticClass.IsNVENCSDK12PresetAvail || Regex.IsMatch (VCodec, AV1NVencExtEncoderKey))) {
						if (dictParams.TryGetValue (exRateControlMode, out string tmpVal)) {
							bool test = false;
							if (test = "32".Equals (tmpVal))
								dictParams [exRateControlMode] = "1";
							else if (test = "16".Equals (tmpVal))
								dictParams [exRateControlMode] = "2";
							if (test) {
								dictParams ["ex:multiPass"] = "1";
							}
						}
					}

					Utils.SetAttribute (xdMain, nd, "twoPass", TwoPass ? "1" : "0");

					if (!isLocalRecording) {
						if (CodecCaps.MaxBFrames != null)
							dictParams ["ex:frameIntervalP"] = (Math.Min((decimal)CodecCaps.MaxBFrames.Value, BFrames) + 1M).ToString ();
						else
							dictParams ["ex:frameIntervalP"] = (BFrames + 1M).ToString ();
						Utils.SetAttribute (xdMain, nd, "bFrames", BFrames.ToString ());

						if (LookAhead && CodecCaps.SupportLookahead == 1) {
							dictParams ["ex:enableLookahead"] = "1";
							dictParams ["ex:lookaheadDepth"] = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.NvencParamLookaheadDepth;
						}
						else {
							dictParams.Remove ("ex:enableLookahead"); 
							dictParams.Remove ("ex:lookaheadDepth"); 
						}
						Utils.SetAttribute (xdMain, nd, "lookAhead", LookAhead && CodecCaps.SupportLookahead == 1 ? "1" : "0");
						if (SpatialAQ)
							dictParams ["ex:enableAQ"] = "1";
						Utils.SetAttribute (xdMain, nd, "spatialAQ", SpatialAQ ? "1" : "0");
						if (TemporalAQ && CodecCaps.SupportTemporalAQ == 1)
							dictParams ["ex:enableTemporalAQ"] = "1";
						Utils.SetAttribute (xdMain, nd, "temporalAQ", TemporalAQ && CodecCaps.SupportTemporalAQ == 1 ? "1" : "0");
					} else {
						if (CodecCaps.MaxBFrames != null) {
							if (dictParams.ContainsKey ("ex:frameIntervalP")) {
								if (int.TryParse (dictParams ["ex:frameIntervalP"], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var current) && current > (CodecCaps.MaxBFrames.Value + 1))
									dictParams ["ex:frameIntervalP"] = (CodecCaps.MaxBFrames.Value + 1).ToString ();
							}
							if (!string.IsNullOrEmpty (CodecCommands)) {
								Regex regex = new Regex (string.Format ("(&?ex:{0}):([^&]+)", "frameIntervalP"), RegexOptions.IgnoreCase);
								var match = regex.Match (CodecCommands ?? "");
								if (match.Groups.Count >= 3 && !string.IsNullOrEmpty (match.Groups [1].Value) && !string.IsNullOrEmpty (match.Groups [2].Value) &&
									int.TryParse (match.Groups [2].Value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var current) && current > (CodecCaps.MaxBFrames.Value + 1)) {
									CodecCommands = regex.Replace (CodecCommands, string.Format ("${{1}}:{0}", CodecCaps.MaxBFrames.Value + 1));
								}
							}
						}
					}

					if (!string.IsNullOrEmpty (KeyInt) && float.TryParse (KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out vKeyint)) {
						var defVala = 10000000 / vFramerate;
						if (!float.IsInfinity (defVala)) {
							var gop = isLocalRecording ? 250 : Math.Round (defVala * vKeyint);
							dictParams ["ex:gopLength"] = gop.ToString(NumberFormatInfo.InvariantInfo);
							dictParams ["ex:idrPeriod"] = gop.ToString(NumberFormatInfo.InvariantInfo);
						}
					} else if (isLocalRecording) {
						dictParams ["ex:gopLength"] = "250";
						dictParams ["ex:idrPeriod"] = "250";
					}

					if (!string.IsNullOrEmpty (BufferSize)) {
						var vBufferSize = Regex.Replace (BufferSize, "k", "", RegexOptions.IgnoreCase) + "000";
						dictParams ["ex:vbvBufferSize"] = vBufferSize;
					}

					if (!dictParams.ContainsKey ("ex:profile"))
						dictParams ["ex:profile"] = NVENCExProfileDefault;

					sbCodec.Append ("&" + dictParams.ToString("&", ":"));

					if (!string.IsNullOrEmpty (CodecCommands))
						sbCodec.Append ("&" + CodecCommands);

					Utils.SetAttribute (xdMain, nd, "codecCommands", CodecCommands);
				} else {
					sbCodec.Append (VCodec);
					if (!string.IsNullOrEmpty (Preset)) {
						var splits = Preset.Split (new[] { '+', '&' }, StringSplitOptions.RemoveEmptyEntries);
						foreach (var str in splits)
							sbCodec.Append ("&pre:" + str);
					}

					var xStr = new StringBuilder();
					if (X264Presets != null && X264Presets.Length > 0) {
						foreach (var name in X264Presets) {
							sbCodec.Append ("&ex:preset:" + name);
							xStr.Append ("&" + name);
						}
					}
					Utils.SetAttribute (xdMain, nd, "x264Presets", xStr.ToString ());
					
					if (!string.IsNullOrEmpty (Quality)) {
						sbCodec.Append ("&ex:crf:" + Quality);
					}
					Utils.SetAttribute (xdMain, nd, "quality", Quality);

					if (!string.IsNullOrEmpty (BufferSize)) {
						sbCodec.Append ("&ex:vbv-bufsize:" + Regex.Replace (BufferSize, "k", "", RegexOptions.IgnoreCase));
						sbCodec.Append ("&ex:vbv-maxrate:" + Regex.Replace (MaxBitrate, "k", "", RegexOptions.IgnoreCase));
					}

					if (CBR == "1" || CBR == "2") {
						sbCodec.Append ("&ex:bitrate:" + Regex.Replace (MaxBitrate, "k", "", RegexOptions.IgnoreCase));
						sbCodec.Append ("&b:" + Regex.Replace (MaxBitrate, "k", "000", RegexOptions.IgnoreCase));
						sbCodec.Append ("&ex:scenecut:0");
					}

					if (CBR == "2") {
						sbCodec.Append ("&ex:filler:1");
					}

					if (!string.IsNullOrEmpty (KeyInt)) {
						if (float.TryParse (KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out vKeyint)) {
							float defVala = 10000000 / vFramerate;
							if (!float.IsInfinity (defVala))
								sbCodec.AppendFormat ("&ex:keyint:{0}", Math.Round (defVala * vKeyint));
						}
					}

					if (IsWhipServiceTypeNow)
						sbCodec.AppendFormat ("&ex:bframes:0");

					if (!string.IsNullOrEmpty (CodecCommands))
						sbCodec.Append ("&" + CodecCommands);

					Utils.SetAttribute (xdMain, nd, "codecCommands", CodecCommands);
				}
			}
			else
			{
				string vCodecName;
                Utils.ParseEncoderParams(VCodec, out vCodecName);
				sbCodec.Append (vCodecName);

				if (CodecCommandsCustom[0] != '&')
					sbCodec.Append ("&");
				sbCodec.Append (CodecCommandsCustom);
				Utils.SetAttribute(xdMain, nd, "codecCommandsCustom", CodecCommandsCustom);
			}

			if (!string.IsNullOrEmpty (Frametime))
				Utils.SetAttribute (xdMain, nd, "frametime", Frametime);

			if (!string.IsNullOrEmpty (FrametimeMode))
				Utils.SetAttribute (xdMain, nd, "frametimemode", FrametimeMode);

			Utils.SetAttribute (xdMain, nd, "cbr", CBR);
			Utils.SetAttribute(xdMain, nd, "adaptivebr", AdaptiveBR ? "1" : "0");

			if (!string.IsNullOrEmpty (KeyInt))
				Utils.SetAttribute (xdMain, nd, "keyint", KeyInt);

			Utils.SetAttribute (xdMain, nd, "bufferSize", BufferSize);
			
			Utils.SetAttribute (xdMain, nd, "maxBitrate", MaxBitrate);
			
			if (!string.IsNullOrEmpty (BufferTime)) {
				Utils.SetAttribute (xdMain, nd, "bufferTime", BufferTime);
			}

			Utils.SetAttribute (xdMain, nd, "framerate", Framerate);

			Utils.SetAttribute (xdMain, nd, "codec", sbCodec.ToString());

            if (DontUseDefaultMixerResolution) {
				Utils.SetAttribute (xdMain, nd, "width", VideoWidth.ToString ());
				Utils.SetAttribute (xdMain, nd, "height", VideoHeight.ToString ());
			}
			else
				ResizeEx = 0;
			Utils.SetAttribute (xdMain, nd, "resizeex", Convert.ToString (ResizeEx));

			if (!string.IsNullOrEmpty (AspectMode)) Utils.SetAttribute(xdMain, nd, "aspectmode", AspectMode);

			Utils.SetAttribute (xdMain, nd, "dontUseDefaultMixerResolution", DontUseDefaultMixerResolution ? "1" : "0");
			Utils.SetAttribute (xdMain, nd, "dontUseDefaultMixerFPS", DontUseDefaultMixerFPS ? "1" : "0");

			if(VideoNoise)
				Utils.SetAttribute (xdMain, nd, "noise", "1");

			foreach(var item in new Dictionary<string, string>
				{ {"LookAhead", "lookAhead"}, { "SpatialAQ", "spatialAQ"}, { "TemporalAQ", "temporalAQ"},
				{"TwoPass", "twoPass"}, {"BFrames", "bFrames" }}) {

				var cur = Utils.GetXmlValueDef (nd, item.Value, "");
				string val;
				var pi = GetType().GetProperty (item.Key);
				var pt = pi.PropertyType;
				if (pt == typeof(bool)) {
					val = (bool)pi.GetValue (this) ? "1" : "0";
				} else {
					val = Convert.ToString (pi.GetValue (this));
				}
				if(cur != val)
					Utils.SetAttribute (xdMain, nd, item.Value, val);
			}

			if (Videos == null || Videos.Count == 0) {
				for (int i = 1; i < nds.Count; i++) {
					nds.Item (i).Value = null;
				}
			} else {
				var parentNode = nd.ParentNode;
				foreach (var video in Videos) {
					var child1 = parentNode.AppendChild(video.ToXmlNode(nd, isLocalRecording));
				}
			}

			nds = xn.SelectNodes ("configuration/audio");
			nd = nds.Item (0);

			string audioCodecLocal;
			audioCodecLocal = GetAudioCodecStrWithBitrate (ACodec, ABitRate);
			Utils.SetAttribute (xdMain, nd, "codec", audioCodecLocal);
			Utils.SetAttribute (xdMain, nd, "bitrate", ABitRate);
			if (Multitrack.HasValue) {
				Utils.SetAttribute (xdMain, nd, "multitrack", 
					!Multitrack.Value ? "0" : (StaticClass.MultitrackCopy ? (StaticClass.AudioMode != 1 ? "1" : "2") : "1") );
				if (Multitrack.Value && StaticClass.AudioMode == 1)
					Utils.SetAttribute (xdMain, nd, "track1name", "Mixed Audio");
			}

			Utils.SetAttribute (xdMain, nd, "addTracks", AddAudioTracks);

			if (RecordStream)
				Utils.SetAttribute (xdMain, xn, "recordBroadcast", "1");

			if (!string.IsNullOrEmpty (RecordingFileType)) {
                Utils.SetAttribute(xdMain, xn, "filetype", RecordingFileType);
                if (string.IsNullOrEmpty(File)) {
					if (RecordingFileType == RecordingFileTypes.RenderDev)
						File = GetRtmpConfig (RtmpConfig.RenderDevId);
					else if (RecordingFileType == RecordingFileTypes.RenderClsId)
						File = GetRtmpConfig (RtmpConfig.RenderClsId);
                }
            }
			if (!string.IsNullOrEmpty (File))
				Xml.SetAttribute (xdMain, xn, "file", File);

            if (!string.IsNullOrEmpty (RebroadcastChannels))
				Utils.SetAttribute (xdMain, xn, "rebroadcastChannels", RebroadcastChannels);

			if (Delay > 0) {
				Utils.SetAttribute (xdMain, xn, "delay", Delay.ToString());
			}

			if (!string.IsNullOrEmpty (Token))
				Utils.SetAttribute (xdMain, xn, "token", Token);

			if(!string.IsNullOrEmpty(ExtraPropsXml)) {
				XmlNode xnExtra = xdMain.CreateNode(XmlNodeType.Element, "extra", "");
				string innerXml = string.Empty;
				var xdTmp = new XmlDocument ();
				try {
					xdTmp.LoadXml (ExtraPropsXml);
				} catch {
					try {
						xdTmp.LoadXml ($"<extra>{ExtraPropsXml}</extra>");
					} catch {
						xdTmp.LoadXml ($"<extra/>");
					}
				}

				if (xdTmp.FirstChild == null)
					innerXml = xdTmp.InnerXml;
				else if (xdTmp.FirstChild.Name.Equals("extra", StringComparison.OrdinalIgnoreCase))
					innerXml = xdTmp.FirstChild.InnerXml;
				else if (xdTmp.FirstChild.FirstChild == null)
					innerXml = xdTmp.InnerXml;
				else if (xdTmp.FirstChild.FirstChild.Name.Equals("extra", StringComparison.OrdinalIgnoreCase))
					innerXml = xdTmp.FirstChild.FirstChild.InnerXml;
				else
					innerXml = xdTmp.InnerXml;
				xnExtra.InnerXml = innerXml;
				XmlNode child1 = xn.AppendChild(xnExtra);
			}

			if (audioCodecLocal.Contains("libspeexext")) {
				AudioFormat = "16000/1";
				Utils.SetAttribute (xdMain, nd, "format", "16000/1");

				AudioFormat2 = "16000/1";
				Utils.SetAttribute (xdMain, nd, "format2", "16000/1");

				// read
				var codec = new StringBuilder (Utils.GetXmlValueDef (nd, "codec", audioCodecLocal));

				decimal val;
				bool vbr;
				string bitrate;
				int complexity;
				bool vad;
				bool dtx;
				bool hp;
				GetSpeexParams (out val, out vbr, out bitrate, out complexity, out vad, out dtx, out hp);

				// codec
				codec.AppendFormat ("&vbr:{0}", vbr ? "1" : "0");
				if (vbr) {
					codec.AppendFormat ("&vmrq:{0}", val);
					codec.AppendFormat ("&vbrmax:{0}", ABitRate);
					codec.AppendFormat ("&abr:{0}", ABitRate);
                } else {
					codec.AppendFormat ("&q:{0}", (int)val);
				}
				codec.AppendFormat ("&complexity:{0}", complexity);
				codec.AppendFormat ("&vad:{0}", vad ? "1" : "0");
				codec.AppendFormat ("&dtx:{0}", dtx ? "1" : "0");
				codec.AppendFormat ("&hp:{0}", hp ? "1" : "0");

				// write
				Utils.SetAttribute (xdMain, nd, "codec", codec.ToString());
            } else {
                ClearSpeexParams ();
                if (!string.IsNullOrEmpty (AudioFormat)) {
                    Utils.SetAttribute (xdMain, nd, "format", AudioFormat);
                    Utils.SetAttribute (xdMain, nd, "format2", AudioFormat2);
                }
            }

			if(!string.IsNullOrEmpty(HotkeyXml)) {
				XmlNode child2 = xdMain.CreateNode(XmlNodeType.Element, "hotkey", "");
				child2.InnerXml = HotkeyXml;
				XmlNode child1 = xn.AppendChild(child2);
			}

			Utils.SetAttribute (xdMain, xn, "streamInfo", StreamInfo);

            return xdMain;
        }

		public static string GetAudioCodecStrWithBitrate(string codec, string bitrate)
		{
			codec = string.IsNullOrEmpty (codec) ? "libw7aac" : codec.ToLower ();

            if (Regex.IsMatch(codec, $"{"aac"}|{"libopus"}", RegexOptions.IgnoreCase))
            {
                var xRe = new Regex("&b:(?=[&])|&b:$");
                codec = xRe.Replace(codec, "");
                if(!string.IsNullOrEmpty(bitrate))
                    codec += "&b:" + bitrate;
            }
            return codec;
		}

		public string ToXml()
		{
			return ToXmlDocument().OuterXml;
		}

		private void cleanupCodecCommands(string paramKey, string codecKey) {
			if (!Regex.IsMatch(VCodec, codecKey) && !string.IsNullOrEmpty (CodecCommands)) {
                Regex xRe = new Regex(string.Format("(&?ex:{0}:[^&]+)", paramKey), RegexOptions.IgnoreCase);
                CodecCommands = xRe.Replace(CodecCommands, "");
            }
		}

		private void ClearSpeexParams()
		{
			if (string.IsNullOrEmpty (ExtraPropsXml)) {
				return;
			}

			XmlDocument xdExtra = new XmlDocument ();
			try {
				xdExtra.LoadXml (ExtraPropsXml);
				var nd1 = xdExtra.SelectSingleNode ("extra/speex");
				if(nd1 == null)
					xdExtra.LoadXml (string.Format ("<extra>{0}</extra>", ExtraPropsXml));
				nd1 = xdExtra.SelectSingleNode ("extra/speex");
				if (nd1 != null)
				{
					nd1.InnerXml = "";
					ExtraPropsXml = xdExtra.FirstChild.OuterXml;
                }
			} catch (Exception ex) {
				Utils.WriteToDebugView (string.Format("Failed writing extra properties: {0}", ex));
			}
		}


		public void GetSpeexParams(out decimal quality, out bool vbr, out string bitrate, out int complexity, out bool vad, out bool dtx, out bool hp)
		{
			quality = 10;
			vbr = false;
			bitrate = "42200";
			complexity = 4;
			vad = false;
			dtx = false;
			hp = true;

			XmlDocument xdExtra = new XmlDocument ();
			try {
				XmlNode nd1;
				if(string.IsNullOrEmpty(ExtraPropsXml)) {
					ExtraPropsXml = "<extra><speex/></extra>";
					xdExtra.LoadXml (ExtraPropsXml);
					nd1 = xdExtra.SelectSingleNode ("extra/speex");
				} else {
					xdExtra.LoadXml (ExtraPropsXml);
					nd1 = xdExtra.SelectSingleNode ("extra/speex");
					if (nd1 == null) {
						xdExtra.LoadXml (string.Format ("<extra>{0}</extra>", ExtraPropsXml));
						nd1 = xdExtra.SelectSingleNode ("extra/speex");
					}
				}
				if (nd1 != null) {
					vbr = Convert.ToInt32(Utils.GetXmlValueDef (nd1, "vbr", "0")) != 0;

                    quality = Convert.ToDecimal(Utils.GetXmlValueDef(nd1, vbr ? "vmrq" : "q", "10"));
					bitrate = Utils.GetXmlValueDef (nd1, "abr", bitrate);
				
					complexity = Convert.ToInt32(Utils.GetXmlValueDef (nd1, "complexity", "4"));
					vad = Convert.ToInt32(Utils.GetXmlValueDef (nd1, "vad", "0")) != 0;
					dtx = Convert.ToInt32(Utils.GetXmlValueDef (nd1, "dtx", "0")) != 0;
					hp = Convert.ToInt32(Utils.GetXmlValueDef (nd1, "hp", "1")) != 0;
				}
			} catch (Exception ex) {
				Utils.WriteToDebugView (string.Format ("Failed reading extra properties: {0}", ex));
			}
		}

		public void SetSpeexParams(decimal quality, bool vbr, string bitrate, int complexity, bool vad, bool dtx, bool hp)
		{
			XmlDocument xdExtra = new XmlDocument ();
			try {
				XmlNode nd1;
				if(string.IsNullOrEmpty(ExtraPropsXml)) {
					ExtraPropsXml = "<extra><speex/></extra>";
					xdExtra.LoadXml (ExtraPropsXml);
					nd1 = xdExtra.SelectSingleNode ("extra/speex");
				} else {
					xdExtra.LoadXml (ExtraPropsXml);
					nd1 = xdExtra.SelectSingleNode ("extra/speex");
					if (nd1 == null) {
						xdExtra.LoadXml (string.Format ("<extra>{0}</extra>", ExtraPropsXml));
						nd1 = xdExtra.SelectSingleNode ("extra/speex");
					}
					if (nd1 == null) {
						nd1 = xdExtra.CreateNode (XmlNodeType.Element, "speex", null);
						xdExtra.FirstChild.AppendChild (nd1);
					}
				}

				if (nd1 != null) {
					Utils.SetAttribute (xdExtra, nd1, "vbr", vbr ? "1" : "0");

					Utils.SetAttribute (xdExtra, nd1, "q", Convert.ToString((int)quality));
					Utils.SetAttribute (xdExtra, nd1, "vmrq", Convert.ToString(quality));

					Utils.SetAttribute (xdExtra, nd1, "vbrmax", bitrate);
					Utils.SetAttribute (xdExtra, nd1, "abr", bitrate);

					Utils.SetAttribute (xdExtra, nd1, "complexity", Convert.ToString(complexity));
					Utils.SetAttribute (xdExtra, nd1, "vad", vad ? "1" : "0");
					Utils.SetAttribute (xdExtra, nd1, "dtx", dtx ? "1" : "0");
					Utils.SetAttribute (xdExtra, nd1, "hp", hp ? "1" : "0");
				}

				ExtraPropsXml = xdExtra.FirstChild.OuterXml;
			} catch (Exception ex) {
				Utils.WriteToDebugView (string.Format ("Failed writing extra properties: {0}", ex));
			}
		}

		internal string ToXml(string rebroadcastChannels)
		{
			if (!string.IsNullOrEmpty (rebroadcastChannels) && !string.IsNullOrEmpty (RtmpUrl)) {
				string[] arr = RtmpUrl.Split (new[] { '?', '&', '+' }, 2, StringSplitOptions.RemoveEmptyEntries);
				StringBuilder sb = new StringBuilder ();
				sb.AppendFormat ("{0}?{1}", arr[0], Convert.ToBase64String (HttpUtility.UrlEncodeToBytes (rebroadcastChannels, Encoding.UTF8)));
				if (arr.Length > 1){
					for (int i = 1; i < arr.Length; i++) {
						sb.Append ("&");
						sb.Append (arr[1]);
					}
				}
				RtmpUrl = sb.ToString ();
			}
			return ToXml ();
		}

		internal string GetExtraConfig(bool obfuscatePassword = false) {
			return GetExtraConfig (obfuscatePassword, null);
		}

		// empty = ignore
		internal string GetExtraConfig(bool obfuscatePassword = false, params string[] excludeKeys) {
			if (!(ExtraConfig.Count>0)) return "";

			var sb = new StringBuilder ();
			foreach (var entry in ExtraConfig) {
				if ((excludeKeys != null && excludeKeys.Length>0 && excludeKeys.Contains(entry.Key)) ||
					string.IsNullOrEmpty(entry.Value))
					continue;

				if (entry.Key == RtmpConfig.RtmpConfig_Password && obfuscatePassword) {
					int len = entry.Value.Length;
					sb.AppendFormat ("\\{0}:{1}", entry.Key, new string ('*', len));
				} else {
					sb.AppendFormat ("\\{0}:{1}", entry.Key, entry.Value);
				}
			}
			return sb.ToString ();
		}

		internal void SetExtraConfig(string extraConfig)
		{
			SetExtraConfig (extraConfig, true);
		}
		internal void SetExtraConfig(string extraConfig, bool skipEncName)
		{
			if (string.IsNullOrEmpty (extraConfig))
				return;
			
			string[] arr = Regex.Split (extraConfig, "\\\\(?!{)"); // \ but ignore \{

			if (arr.Length == 0) return;
			foreach (var item in arr) {
				if(skipEncName && item.StartsWith(AVerMediaHwEncoderName, StringComparison.InvariantCultureIgnoreCase)) {
					continue;
				}
				int split = item.IndexOf (':');
				if (split < 0 || (item.Length - split) == 1)
					SetRtmpConfig (item, "");
				else
					SetRtmpConfig (item.Substring(0, split), item.Substring(split+1));
			}
		}

		public void SetRtmpConfig (string configKey, string configValue)
		{
			if (StaticClass.UseBMSDKEnumForPlayout && "RenderDevId".Equals(configKey)) {
				configKey = "RenderDevId2";
				configValue = Utils.SafeEscapeDataString (configValue);
			}
			ExtraConfig [configKey] = configValue;
		}

		public string GetRtmpConfig (string configKey)
		{
			if (StaticClass.UseBMSDKEnumForPlayout && "RenderDevId".Equals (configKey))
				configKey = "RenderDevId2";
			string ret = ExtraConfig.ContainsKey (configKey) ? ExtraConfig [configKey] : "";
			if (!string.IsNullOrEmpty (ret)  && "RenderDevId2".Equals(configKey))
				ret = Utils.SafeUnescapeDataString (ret);
			return ret;
		}

		public Channel Clone ()
		{
			return this.Copy ();
		}

		/// <summary>
		/// Use CopyFrom2 if you don't want to overwrite non-empty properties
		/// with empty properties from the specified Channel.
		/// </summary>
		/// <param name="channel"></param>
		[Obsolete ("Use CopyFrom2 if you don't want to overwrite non-empty properties with empty properties from the specified Channel.")]
		public void CopyFrom(Channel channel)
		{
			var fields = typeof(Channel).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
			foreach (var f in fields)
			{
				var val = f.GetValue(channel);
				if (val == null) continue;
				f.SetValue(this, val);
			}
		}

		public void CopyFrom2(Channel channel)
		{
			var fields = typeof(Channel).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
			foreach (var f in fields) {
				var val = f.GetValue (channel);
				if (val == null) 
					continue;
				// skip if we have string fields that are empty / nulls
				if (f.FieldType == typeof(string)) {
					var valS = (string)val;
                    var curval = (string)f.GetValue(this);
					if (valS == curval || (string.IsNullOrEmpty (valS) && !string.IsNullOrEmpty (curval)))
						continue;
				}
				if (f.Name.Equals ("_extraConfig", StringComparison.InvariantCultureIgnoreCase))
					SetExtraConfig (channel.GetExtraConfig (false));
				else
					f.SetValue (this, val);
			}
		}

        internal static Channel CreateFromQuery(string queryString)
        {
            Channel retVal = null;

            NameValueCollection query = HttpUtility.ParseQueryString(queryString);
            if (query != null)
            {
				var paramList = new Dictionary<string, string>(){
                    {"host", nameof(RtmpUrl)},
                    {"key", nameof(StreamName)},
                    {"vbitrate", nameof(MaxBitrate)},
                    {"vbufsize", nameof(BufferSize)},
                    {"vwidth", nameof(VideoWidth)},
                    {"vheight", nameof(VideoHeight)},
                    {"vfps", nameof(Framerate)},
					{"vft", nameof(Frametime)},
					{"vftmode", nameof(FrametimeMode)},
                    {"aformat" , nameof(AudioFormat)},
                    {"rec", nameof(RecordStream)},
                    {"vcodeccmds", nameof(CodecCommands)},
                    {"vbuftime", nameof(BufferTime)},
                    {"overridefps", nameof(DontUseDefaultMixerFPS)},
                    {"overrideres", nameof(DontUseDefaultMixerResolution)}
                };

                retVal = new Channel();
                var tChannel = retVal.GetType();
                
                foreach (var key in query.AllKeys)
                {
                    if (key == null) continue;
					var kvp = paramList.FirstOrDefault (kvp1 => kvp1.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));

                    var paramToSet = (kvp.Key == null) ? key : kvp.Value;
                    string keyVal = query[key];
                    if (string.IsNullOrEmpty(keyVal)) continue;

                    System.Reflection.PropertyInfo pInfo = tChannel.GetProperty(paramToSet, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.IgnoreCase);
                    if (pInfo == null) continue;
                    if (pInfo.Name == nameof(ExtraConfig))
                        retVal.SetExtraConfig(keyVal);
                    else {
                        object keyVal1 = keyVal;
                        Type pInfoPropType = pInfo.PropertyType;
                        if (pInfo.Name == nameof(X264Presets)) {
                            var presets = keyVal.Split(new[] { '+', '&' });
                            keyVal1 = presets;
                            retVal.Preset = presets[0];
                        }
						else if (pInfo.Name == nameof (NVENCPresets)) {
							var presets = keyVal.Split (new[] { '+', '&' });
							keyVal1 = presets;
							retVal.Preset = presets [0];
						} else if (pInfo.Name == nameof(Preset)) {
							if (retVal.X264Presets == null || retVal.X264Presets.Length == 0)
								retVal.X264Presets = new [] { keyVal };
                        }
                        else if(pInfo.Name == nameof(Framerate)) {
							if (retVal.Frametime == null) {
								decimal tmp;
								if (decimal.TryParse (keyVal,
										NumberStyles.AllowDecimalPoint,
										NumberFormatInfo.InvariantInfo,
										out tmp)) {
									var intFrameTime = (int)Math.Round ((new decimal (10000000)) / tmp, 0);
									retVal.Frametime = intFrameTime.ToString ();
									retVal.DontUseDefaultMixerFPS = true;
								} else {
									keyVal1 = null;
								}
							}
						}
                        else if(pInfo.Name == nameof(Frametime)) {
							int tmp;
							if (int.TryParse (keyVal, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out tmp)) {
								retVal.DontUseDefaultMixerFPS = true;
							} else {
								keyVal1 = null;
							}
						}
						else if (pInfo.Name == nameof (Quality)) {
							int tmp;
							if (int.TryParse (keyVal, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out tmp)) {
								keyVal1 = (35 - tmp).ToString ();
							} else {
								keyVal1 = null;
							}
						}
                        else if(pInfoPropType == typeof(string)) {
							if (nameof (MaxBitrate).Equals (pInfo.Name, StringComparison.InvariantCultureIgnoreCase) ||
								nameof (BufferSize).Equals (pInfo.Name, StringComparison.InvariantCultureIgnoreCase))
								keyVal1 = keyVal + "k";
							else if (nameof(ABitRate).Equals(pInfo.Name, StringComparison.InvariantCultureIgnoreCase))
								keyVal1 = keyVal + "000";
						} else {
							keyVal1 = keyVal.GetValueAsObject(pInfoPropType);
						}
                        pInfo.SetValue(retVal, keyVal1, null);
                    }
                }
                retVal.SetRtmpConfig ("IsCreatedFromQuery", "1");

				if (!(retVal.VideoHeight > 0))
                    retVal.VideoWidth = 0;

				if (!(retVal.VideoWidth > 0))
					retVal.VideoHeight = 0;

				if (!string.IsNullOrEmpty(retVal.CBR) && retVal.CBR != "0")
					retVal.Quality = null;
            }

            return retVal;
        }

		public bool? Multitrack {
			get;
			set;
		}

		public string AddAudioTracks { get; set; }

        public bool VideoNoise { get; set; }
		
		public void CalculateDelayTime ()
		{
			var intVal = 0;
			if (Delay != 0) {
				var tp = int.TryParse (GetRtmpConfig (RTMP_DelayName), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out intVal);
				DelayTime = intVal;
			}
		}

		public bool IsWhipServiceTypeNow => IsWhipServiceType (ServiceType);

		public static bool IsWhipServiceType(object value) {
			return "whip".Equals (value);
		}

		public static string GetNVProfileFromName(string name)
		{
			string profileStr = null;
			switch (name) {
			case "baseline":
				profileStr = "66";
				break;
			case "main":
				profileStr = Channel.VideoCodecEngineExProfileDefault;
				break;
			case "stereo":
				profileStr = "128";
				break;
			case "high":
				profileStr = "100";
				break;
			default:
				profileStr = "100";
				break;
			}
			return profileStr;
		}

		public static string GetNVTuningInfo(string name)
		{
			string info;
			switch (name) {
			case "ull":
			case "ultra-low-latency":
				info = "3";
				break;
			case "ll":
			case "low-latency":
				info = "2";
				break;
			case "hq":
			case "high_quality":
				info = "1";
				break;
			case "lossless":
				info = "4";
				break;
			default:
				info = "0";
				break;
			}
			return info;
		}

		public static string ProcessEBVideoCodecName(string type)
		{
			if (type == "jim_hevc_nvenc" || type == "obs_nvenc_hevc_tex")
				return Channel.NVENCHevcEncoderKey;
			else if (type == "jim_nvenc" || type == "obs_nvenc_h264_tex")
				return Channel.NVENCExtEncoderKey;
			else if (type == "h264_texture_amf")
				return Channel.VideoCodecEngine2ExtEncoderKey;
			else if (type == "h265_texture_amf")
				return Channel.VCEHevcEncoderKey;
			return null;
		}

		public static string GetVCodecProfileKeyName(string codecName) {
			bool isVCE2 = VideoCodecEngine2ExtEncoderKey.Equals (codecName);
			bool isVCEHevc = VCEHevcEncoderKey.Equals (codecName);
			bool isAV1 = AV1AMDExtEncoderKey.Equals (codecName);
			var profilePrefix = isAV1 ? "Av1" : (isVCEHevc ? "Hevc" : "");
			return isVCE2 || isVCEHevc || isAV1 ? $"ex:{profilePrefix}Profile" : "ex:profile";
		}

		public static string GetVCodecProfileValueFromName(string codecName, string profileName) {
			if (VideoCodecEngine2ExtEncoderKey.Equals (codecName)) {
				if (profileName.Equals ("baseline", StringComparison.InvariantCultureIgnoreCase))
					return "66";
				if (profileName.Equals ("main", StringComparison.InvariantCultureIgnoreCase))
					return Channel.VideoCodecEngineExProfileDefault;
				if (profileName.Equals ("high", StringComparison.InvariantCultureIgnoreCase))
					return "100";
				if (profileName.Equals ("constrained_baseline", StringComparison.InvariantCultureIgnoreCase))
					return "256";
				if (profileName.Equals ("constrained_high", StringComparison.InvariantCultureIgnoreCase))
					return "257";
			}
			if (VCEHevcEncoderKey.Equals (codecName)) {
				if (profileName.Equals ("main", StringComparison.InvariantCultureIgnoreCase))
					return "1";
				if (profileName.Equals ("main_10", StringComparison.InvariantCultureIgnoreCase))
					return "2";
			}
			if (AV1AMDExtEncoderKey.Equals (codecName)) {
				if (profileName.Equals ("main", StringComparison.InvariantCultureIgnoreCase))
					return "1";
			}
			if (NVENCHevcEncoderKey.Equals (codecName) || NVENCExtEncoderKey.Equals (codecName))
				return GetNVProfileFromName (profileName);
			return null;
		}

		public static string GetVCodecPresetKeyName(string codecName) {
			bool isVCE2 = VideoCodecEngine2ExtEncoderKey.Equals (codecName);
			bool isVCEHevc = VCEHevcEncoderKey.Equals (codecName);
			bool isAV1 = AV1AMDExtEncoderKey.Equals (codecName);
			var profilePrefix = isAV1 ? "Av1" : (isVCEHevc ? "Hevc" : "");
			return isVCE2 || isVCEHevc || isAV1 ? $"ex:{profilePrefix}QualityPreset" : null;
		}

		public static string GetVCodecPresetValueFromName(string codecName, string name) {
			if (VideoCodecEngine2ExtEncoderKey.Equals (codecName)) {
				if (name.Equals ("balanced", StringComparison.InvariantCultureIgnoreCase))
					return "0";
				if (name.Equals ("speed", StringComparison.InvariantCultureIgnoreCase))
					return "1";
				if (name.Equals ("quality", StringComparison.InvariantCultureIgnoreCase))
					return "2";
			}
			if (VCEHevcEncoderKey.Equals (codecName)) {
				if (name.Equals ("balanced", StringComparison.InvariantCultureIgnoreCase))
					return "0";
				if (name.Equals ("speed", StringComparison.InvariantCultureIgnoreCase))
					return "5";
				if (name.Equals ("quality", StringComparison.InvariantCultureIgnoreCase))
					return "10";
			}
			if (AV1AMDExtEncoderKey.Equals (codecName)) {
				if (name.Equals ("highquality", StringComparison.InvariantCultureIgnoreCase) ||
					name.Equals ("high_quality", StringComparison.InvariantCultureIgnoreCase))
					return "0";
				if (name.Equals ("quality", StringComparison.InvariantCultureIgnoreCase))
					return "30";
				if (name.Equals ("balanced", StringComparison.InvariantCultureIgnoreCase))
					return "70";
				if (name.Equals ("speed", StringComparison.InvariantCultureIgnoreCase))
					return "100";
			}
			return null;
		}

		public class Audio {
			public Audio () {}
			private string _codec;
			public string Codec
			{
				get { return _codec ?? (_codec = ""); }
				set { _codec = value; }
			}
			public string BitRate { get; set; }
			public string Format { get; set; }
			public string Format2 { get; set; }
			public bool IsVodTrack { get; set; }
		}

		public List<Video> Videos { get; set; }
		public List<Audio> Audios { get; set; }
		public void ForEachAudios(Action<Audio> method) {
			if (Audios != null)
				Audios.ForEach (method);
		}
		[Serializable]
		public class Video {
			
			public Video ()	{
				CodecCaps = new CodecCapProps ();
			}

			private string _vCodec;
			public string VCodec
			{
				get { return _vCodec ?? (_vCodec = ""); }
				set { _vCodec = value; }
			}
			public string CodecCommands { get; set; }
			public string CodecCommandsCustom { get; set; }
			public string[] X264Presets { get; set; }
			public string[] NVENCPresets { get; set; }
			public string Preset { get; set; }
			public string Framerate { get; set; }
			public string Frametime { get; set; }
			public string FrametimeMode { get; set; }
			public string VBitRate { get; set; }
			public int VideoWidth { get; set; }
			public int VideoHeight { get; set; }
			public string AspectMode { get; set; }
			public string MaxBitrate { get; set; }
			public string BufferSize { get; set; }
			public string BufferTime { get; set; }
			public int ResizeEx { get; set; }
			public string CBR { get; set; }
			private string _quality;
			public string Quality
			{
				get
				{
					return CBR == "0" ? _quality : "";
				}
				set { _quality = value; }
			}
			public bool AdaptiveBR { get; set; }
			public bool TwoPass { get; set; }
			public bool LookAhead { get; set; }

			public bool SpatialAQ { get; set; }

			public bool TemporalAQ { get; set; }
			public string KeyInt { get; set; }

			public decimal BFrames { get; set; }

			private bool _dontUseDefaultMixerResolution;
			public bool DontUseDefaultMixerResolution {
				get {
					return (Channel.SaveVideoSize || _dontUseDefaultMixerResolution) && VideoHeight > 0 && VideoWidth > 0;
				}
				set { _dontUseDefaultMixerResolution = value; }
			}

			private bool _dontUseDefaultMixerFPS;
			public bool DontUseDefaultMixerFPS {
				get {

					if (Channel.SaveVideoFps || _dontUseDefaultMixerFPS) {
						_dontUseDefaultMixerFPS = !string.IsNullOrEmpty (Frametime);
						if (_dontUseDefaultMixerFPS) {
							int tmp;
							_dontUseDefaultMixerFPS = int.TryParse (Frametime, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out tmp) && tmp > 0;
						}
					}
					return _dontUseDefaultMixerFPS;
				}
				set { _dontUseDefaultMixerFPS = value; }
			}

			public bool VideoNoise { get; set; }

			public XmlNode ToXmlNode(XmlNode xdMain, bool isLR)
			{
				XmlDocument xdMain2 = xdMain.OwnerDocument;
				XmlNode xn = xdMain2.CreateNode(XmlNodeType.Element, "video", null);
				string vcodec;
				Dictionary<string, string> dictParams = Utils.ParseEncoderParams (CodecCommands, out vcodec);
				bool isVCE2 = false, isVCEHevc = false, isVCEAv1 = false;

				if (string.IsNullOrEmpty (vcodec))
					vcodec = VCodec;

				if (!string.IsNullOrEmpty (vcodec)) {
					isVCE2 = Regex.IsMatch (vcodec, VideoCodecEngine2ExtEncoderKey);
					isVCEHevc = Regex.IsMatch (vcodec, VCEHevcEncoderKey);
					isVCEAv1 = Regex.IsMatch (vcodec, AV1AMDExtEncoderKey);
				}

				List<string> includeKeys = null;
				var original = Utils.ParseEncoderParams (Xml.GetXmlValueDef (xdMain, "codec", null), out _, (vcodecTemp, keyTemp) => {
					if (string.IsNullOrEmpty (vcodec)) {
						vcodec = vcodecTemp;
						isVCE2 = Regex.IsMatch (vcodec, VideoCodecEngine2ExtEncoderKey);
						isVCEHevc = Regex.IsMatch (vcodec, VCEHevcEncoderKey);
						isVCEAv1 = Regex.IsMatch (vcodec, AV1AMDExtEncoderKey);
					}
					if (includeKeys == null && (isVCE2 | isVCEHevc | isVCEAv1))
						includeKeys = new List<string> { "ex:ENGINE" };
					return (includeKeys == null || includeKeys.Contains(keyTemp, StringComparer.InvariantCultureIgnoreCase));
				});
				var originalList = original.ToList ();

				for (int i = 0; i < dictParams.Count; ++i) {
					var item = dictParams.ElementAt (i);
					var idx = originalList.FindIndex (e => e.Key == item.Key);
					if (idx >= 0)
						originalList [idx] = item;
					else
						originalList.Insert (i, item);
				}
					
				var workingDict = originalList.ToDictionary (k => k.Key, e => e.Value);

				var sbCodec = new StringBuilder(vcodec);

				if (!isVCEAv1 && !isVCE2 && !isVCEHevc) {
					var presetStr = new StringBuilder ();
					if (NVENCPresets != null && NVENCPresets.Length > 0) {
						foreach (var name in NVENCPresets) {
							workingDict ["ex:preset"] = name.TrimStart (new[]{'&'});
							presetStr.Append ("&" + name);
						}
					}
					Xml.SetAttribute (xdMain2, xn, "nvencPresets", presetStr.ToString ());
				}

				var profilePrefix = isVCEAv1? "Av1" : (isVCEHevc? "Hevc" : "");

				string maxBitrateK = null;
				if (!string.IsNullOrEmpty (MaxBitrate)) {
					maxBitrateK = Regex.Replace (MaxBitrate, "k", "", RegexOptions.IgnoreCase);
					Xml.SetAttribute (xdMain2, xn, "maxBitrate", MaxBitrate);
				}
				if (int.TryParse (maxBitrateK, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var bitrate) && bitrate > 0) {
					bitrate *= 1000;
					maxBitrateK = bitrate.ToString (NumberFormatInfo.InvariantInfo);
					if (!isVCEAv1 && !isVCE2 && !isVCEHevc)
						workingDict ["ex:averageBitRate"] = maxBitrateK;
				}

				if (CBR == "0") {
					if (!string.IsNullOrEmpty (maxBitrateK)) {
						if (isVCEAv1 | isVCE2 | isVCEHevc) {
							workingDict [$"ex:{profilePrefix}PeakBitrate"] = maxBitrateK;
							workingDict [$"ex:{profilePrefix}TargetBitrate"] = maxBitrateK;
						} else
							workingDict ["ex:maxBitRate"] = maxBitrateK;
					}
					if (!isVCEAv1 && !isVCE2 && !isVCEHevc)
						workingDict [exRateControlMode] = TwoPass ? "32" : "1";
				} else {
					if (!string.IsNullOrEmpty (maxBitrateK)) {
						workingDict ["b"] = maxBitrateK;

						if (isVCEAv1 | isVCE2 | isVCEHevc)
							workingDict [$"ex:{profilePrefix}TargetBitrate"] = maxBitrateK;
						else
							workingDict ["ex:maxBitRate"] = workingDict ["ex:averageBitRate"] = maxBitrateK;
					}

					if (isVCEAv1) {
						workingDict [$"ex:{profilePrefix}RateControlMethod"] = "3";
						workingDict [$"ex:{profilePrefix}FillerData"] = "1";
					} else if (isVCEHevc) {
						workingDict [$"ex:{profilePrefix}RateControlMethod"] = "3";
						workingDict [$"ex:{profilePrefix}FillerDataEnable"] = "1";
					} else if (isVCE2) {
						workingDict [$"ex:{profilePrefix}RateControlMethod"] = "1";
						workingDict [$"ex:{profilePrefix}FillerDataEnable"] = "1";
					} else {
						workingDict [exRateControlMode] = TwoPass ? "16" : "2";
						if (CBR == "2")
							workingDict ["ex:enableFillerDataInsertion"] = "1";
					}
				}

				Xml.SetAttribute (xdMain2, xn, "cbr", CBR);

				if (!isLR &&
					!isVCEAv1 && !isVCE2 && !isVCEHevc &&
					(StaticClass.IsNVENCSDK12PresetAvail || Regex.IsMatch (vcodec, AV1NVencExtEncoderKey))) {
						if (workingDict.TryGetValue (exRateControlMode, out string tmpVal)) {
							bool test = false;
							if (test = "32".Equals (tmpVal))
								workingDict [exRateControlMode] = "1";
							else if (test = "16".Equals (tmpVal))
								workingDict [exRateControlMode] = "2";
							if (test) {
								workingDict ["ex:multiPass"] = "1";
							}
						}
				}
				Xml.SetAttribute(xdMain2, xn, "twoPass", TwoPass ? "1" : "0");

				if (!isVCEAv1 && !isVCE2 && !isVCEHevc) {
					if (CodecCaps.MaxBFrames != null)
						workingDict ["ex:frameIntervalP"] = (Math.Min((decimal)CodecCaps.MaxBFrames.Value, BFrames) + 1M).ToString ();
					else
						workingDict ["ex:frameIntervalP"] = (BFrames + 1M).ToString ();
					Xml.SetAttribute (xdMain2, xn, "bFrames", BFrames.ToString ());

					if (LookAhead && CodecCaps.SupportLookahead == 1) {
						workingDict ["ex:enableLookahead"] = "1";
						workingDict ["ex:lookaheadDepth"] = BriviRa.Quamelix.AddinFramework.Classes.StaticClass.NvencParamLookaheadDepth;
					}
					else {
						workingDict.Remove ("ex:enableLookahead");
						workingDict.Remove ("ex:lookaheadDepth");
					}
					Xml.SetAttribute (xdMain2, xn, "lookAhead", LookAhead && CodecCaps.SupportLookahead == 1 ? "1" : "0");

					if (SpatialAQ)
						workingDict ["ex:enableAQ"] = "1";
					Xml.SetAttribute(xdMain2, xn, "spatialAQ", SpatialAQ ? "1" : "0");

					if (TemporalAQ && CodecCaps.SupportTemporalAQ == 1)
						workingDict ["ex:enableTemporalAQ"] = "1";
					Xml.SetAttribute (xdMain2, xn, "temporalAQ", TemporalAQ && CodecCaps.SupportTemporalAQ == 1 ? "1" : "0");

				}

				float tmpVFramerate;
				if (float.TryParse (Framerate, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out tmpVFramerate)) {
					Xml.SetAttribute(xdMain2, xn, "framerate", Framerate);

					var tmpFrametime = (int)Math.Round (10000000 / tmpVFramerate);
					if (!float.IsInfinity (tmpFrametime)) {
						Xml.SetAttribute(xdMain2, xn, "frametime", Frametime = tmpFrametime.ToString (NumberFormatInfo.InvariantInfo));
						if (isVCEAv1 | isVCE2 | isVCEHevc)
							workingDict [$"ex:{profilePrefix}FrameRate"] = $"{Convert.ToInt32 (tmpVFramerate)},1";
						else
							workingDict ["ex:fps"] = "10000000/" + Frametime;

						if (!string.IsNullOrEmpty (FrametimeMode)) {
							Xml.SetAttribute (xdMain2, xn, "frametimemode", FrametimeMode);
						}
					}
				}

				float tmpVKeyint;
				if (!string.IsNullOrEmpty (KeyInt) && float.TryParse (KeyInt, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out tmpVKeyint)) {
					Xml.SetAttribute(xdMain2, xn, "keyint", KeyInt);
					var temp = Math.Round (tmpVFramerate * tmpVKeyint);
					var gop = temp.ToString (NumberFormatInfo.InvariantInfo);
					if (isVCEAv1 | isVCEHevc)
						workingDict [$"ex:{profilePrefix}GOPSize"] = gop;
					else if (isVCE2)
						workingDict ["ex:IDRPeriod"] = gop;
					else {
						workingDict ["ex:gopLength"] = gop;
						workingDict ["ex:idrPeriod"] = gop;
					}
				}

				Xml.SetAttribute(xdMain2, xn, "adaptivebr", AdaptiveBR? "1" : "0");

				if (!string.IsNullOrEmpty (BufferSize)) {
					var temp = Regex.Replace (BufferSize, "k", "", RegexOptions.IgnoreCase) + "000";
					if (isVCEAv1 | isVCE2 | isVCEHevc)
						workingDict [$"ex:{profilePrefix}VBVBufferSize"] = temp;
					else
						workingDict ["ex:vbvBufferSize"] = temp;
					Xml.SetAttribute (xdMain2, xn, "bufferSize", BufferSize);
				}

				if (isVCEAv1 | isVCE2 | isVCEHevc) {
					workingDict [$"ex:{profilePrefix}HighMotionQualityBoost{(isVCEAv1 ? "" : "Enable")}"] = StaticClass.VceHmqBoostEnable ? "1" : "0";
				}

				if (isVCE2 && CodecCaps.SupportBFrames == 1) {
					workingDict ["ex:MaxConsecutiveBPictures"] = ((int)BFrames).ToString ();
					workingDict ["ex:BPicturesPattern"] = ((int)BFrames).ToString ();
					if (BFrames > 0)
						workingDict ["ex:AdaptiveMiniGOP"] = "1";
				}

				if (!string.IsNullOrEmpty (BufferTime)) {
					Xml.SetAttribute (xdMain2, xn, "bufferTime", BufferTime);
				}
				Xml.SetAttribute (xdMain2, xn, "width", VideoWidth.ToString ());
				Xml.SetAttribute (xdMain2, xn, "height", VideoHeight.ToString ());
				Xml.SetAttribute (xdMain2, xn, "resizeex", Convert.ToString (ResizeEx = 0, NumberFormatInfo.InvariantInfo));
				if (!string.IsNullOrEmpty (AspectMode)) {
					Xml.SetAttribute (xdMain2, xn, "aspectmode", AspectMode);
				}

				if(VideoNoise) {
					Xml.SetAttribute (xdMain2, xn, "noise", "1");
				}

				if (!workingDict.ContainsKey("ex:profile") && !isVCEAv1 && !isVCE2 && !isVCEHevc) {
					workingDict ["ex:profile"] = Channel.NVENCExProfileDefault;
				}

				CodecCommands = workingDict.ToString ("&", ":");
				Utils.SetAttribute (xdMain2, xn, "codecCommands", CodecCommands);
				sbCodec.Append ("&" + CodecCommands);

				Utils.SetAttribute (xdMain2, xn, "codec", sbCodec.ToString ());

				Utils.SetAttribute (xdMain2, xn, "output", CanvasIndex.ToString ());

				return xn;
			}
			public static Video FromXmlNode(XmlNode xnV)
			{
				var video = new Video ();
				video.NVENCPresets = Xml.GetXmlValueDef (xnV, "nvencPresets", null) is string presets ? new string[]{ presets } : null;
				var vCodec = Xml.GetXmlValueDef (xnV, "codec", null);
				var workingDict = Utils.ParseEncoderParams (vCodec, out var vCodecname);
				video.VCodec = vCodecname;
				video.CodecCommandsCustom = Xml.GetXmlValueDef (xnV, "codecCommandsCustom", null);

				string val;
				if (workingDict.TryGetValue ("ex:averageBitRate", out val) && int.TryParse (val, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var intVal))
					video.MaxBitrate = (intVal / 1000).ToString ("0k", NumberFormatInfo.InvariantInfo);

				var isCBR2 =  workingDict.TryGetValue ("ex:enableFillerDataInsertion", out val);
				if (val == "1")
					video.CBR = "2";
				else if (workingDict.TryGetValue ("b", out val)) {
					var isCBRmax = workingDict.TryGetValue ("ex:maxBitRate", out var maxStr);
					var isCBRavg = workingDict.TryGetValue ("ex:averageBitRate", out var avgStr);
					if (!string.IsNullOrEmpty (val) && val == maxStr && val == avgStr)
						video.CBR = "1";
					else {
						video.CBR = "0";
						val = Xml.GetXmlValueDef (xnV, "quality", "");
						if (!string.IsNullOrEmpty (val) || workingDict.TryGetValue ("ex:crf", out val)) {
							video.Quality = val;
						}
					}
				}

				video.BufferTime = Xml.GetXmlValueDef (xnV, "bufferTime", "");

				if (int.TryParse (Xml.GetXmlValueDef (xnV, "width", null), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out intVal)) {
					video.VideoWidth = intVal;
				}
				if (int.TryParse (Xml.GetXmlValueDef (xnV, "height", null), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out intVal)) {
					video.VideoHeight = intVal;
				}
				if (int.TryParse (Xml.GetXmlValueDef (xnV, "resizeex", null), NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out intVal)) {
					video.ResizeEx = intVal;
				}
				video.AspectMode = Xml.GetXmlValueDef (xnV, "aspectmode", null);

				video.AdaptiveBR = Xml.GetXmlValueDef (xnV, "adaptivebr", null) == "1";

				workingDict.TryGetValue (exRateControlMode, out val);
				video.TwoPass = (val == "32" || val == "16" || Xml.GetXmlValueDef (xnV, "twoPass", null) == "1");

				if (!decimal.TryParse (Xml.GetXmlValueDef (xnV, "bframes", null), NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out var decVal)) {
					if (workingDict.TryGetValue ("ex:frameIntervalP", out val) && decimal.TryParse (val, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out decVal)) {
						decVal -= decimal.One;
					}
				}
				video.BFrames = decVal;

				var isNvencLookahead = workingDict.TryGetValue ("ex:enableLookahead", out val);
				video.LookAhead = (Xml.GetXmlValueDef (xnV, "lookAhead", null) == "1") || (val == "1");

				var isNvencAq = workingDict.TryGetValue ("ex:enableAQ", out val);
				video.SpatialAQ = (Xml.GetXmlValueDef (xnV, "spatialAQ", null) == "1") || (val == "1");

				var isNvencTaq = workingDict.TryGetValue ("ex:enableTemporalAQ", out val);
				video.TemporalAQ = (Xml.GetXmlValueDef (xnV, "temporalAQ", null) == "1") || (val == "1");

				video.Framerate = Xml.GetXmlValueDef(xnV, "framerate", null);

				float tmpVFramerate;
				if (float.TryParse (video.Framerate, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo, out tmpVFramerate)) {
					if (workingDict.TryGetValue ("ex:gopLength", out val) && double.TryParse (val, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var doubleVal)) {
						var temp = (int)(doubleVal / tmpVFramerate);
						video.KeyInt = temp.ToString (NumberFormatInfo.InvariantInfo);
					}
				} else {
					video.KeyInt = Xml.GetXmlValueDef(xnV, "keyint", null);
				}

				video.Framerate = Xml.GetXmlValueDef(xnV, "framerate", null);

				video.Frametime = Xml.GetXmlValueDef(xnV, "frametime", null);
				video.FrametimeMode = Xml.GetXmlValueDef (xnV, "frametimemode", null);

				if (workingDict.TryGetValue ("ex:vbvBufferSize", out val) && int.TryParse (val, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out intVal))
					video.BufferSize = (intVal / 1000).ToString ("0k", NumberFormatInfo.InvariantInfo);

				video.CodecCommands = workingDict.ToString ("&", ":");
				return video;
			}

			public CodecCapProps CodecCaps {
				get;
				private set;
			}

			public int CanvasIndex { get; set; }
		}



		public string OutputId { get; set; }

		public string Name2 { get {
				return NdiChannelName.Equals(Name) ? Name : GetNameWithOutputId (Name, OutputId);
			} }

		public static string GetNameWithOutputId(string name, string outputId) {
			return $"{name ?? ""}{(string.IsNullOrEmpty (outputId)? "" : $"&output:{outputId}")}";
		}

		public int OutputIdDispNum {
			get {
				int i = 0;
				if (int.TryParse(OutputId, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out i))
					i++;
				return i;
			}
		}

		public int CanvasIndex { get; set; }

		public string StreamInfo { get; set; }

		IDictionary<string, object> streamInfoDictionary = null;
		public object GetStreamInfoProperty(string key) {
			if (string.IsNullOrEmpty (StreamInfo))
				return null;
			if (streamInfoDictionary == null) {
				try {
					streamInfoDictionary = Utils.FromJson<object> (StreamInfo) as IDictionary<string, object>;
				} catch (Exception ex) {
					Utils.LogException (ex, "Error deserializing stream-info");
				}
			}
			if (streamInfoDictionary == null) {
				return null;
			}
			object ret;
			return streamInfoDictionary.TryGetValue (key, out ret) ? ret : null;
		}

	}
}
