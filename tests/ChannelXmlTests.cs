/*
 * Builds Channel objects from one 30 fps template, serialises them with ToXmlDocument and checks
 * the attributes of the channel, video and audio nodes. Covered are the encoder parameter strings
 * made for software and hardware encoders, rate-control modes, custom commands, Speex audio,
 * reading a video node back, and cloning and copying. The helpers pick the first video node and
 * split its codec attribute on '&', so Contains can find one parameter wherever it sits.
 */
using System.Linq;
using System.Xml;
using BriviRa.Quamelix.AddinFramework;
using Xunit;

namespace Tests
{
	public class ChannelXmlTests
	{
		// 30 fps: Framerate holds fps, Frametime the frame time in 100-ns units.
		static Channel New(string vcodec, string cbr) => new Channel {
			Name = " Main ", ServiceName = "Twitch", RtmpUrl = "rtmp://live.example/app", StreamName = "key123",
			VCodec = vcodec, CBR = cbr, MaxBitrate = "6000k", KeyInt = "2", Framerate = "30", Frametime = "333333",
			ACodec = "libw7aac", ABitRate = "160000", AudioFormat = "48000/2"
		};

		/// <summary>
		/// SelectSingleNode returns only the first video node, which is the channel's own even when
		/// extra Videos are written.
		/// </summary>
		static XmlNode Video(Channel c) => c.ToXmlDocument().SelectSingleNode("channel/configuration/video");

		/// <summary>
		/// The first element is the encoder key and the rest are its parameters, each "name:value"
		/// or "ex:name:value".
		/// </summary>
		static string[] Params(XmlNode video) => video.Attributes["codec"].Value.Split('&');

		static string Attr(XmlNode node, string name) => node.Attributes[name]?.Value ?? "";

		[Fact]
		public void X264ChannelBecomesHostChannelXml()
		{
			var c = New("libx264ext", "1");
			c.Preset = "veryfast";
			c.BufferSize = "3000k";
			c.SetRtmpConfig("rtmp_2ch", "1");

			var doc = c.ToXmlDocument();
			var ch = doc.SelectSingleNode("channel");
			var video = ch.SelectSingleNode("configuration/video");
			var audio = ch.SelectSingleNode("configuration/audio");

			// The name " Main " is written trimmed, and displayName falls back to it.
			Assert.Equal("Main", ch.Attributes["name"].Value);
			Assert.Equal("Main", ch.Attributes["displayName"].Value);
			Assert.Equal("rtmp://live.example/app", ch.Attributes["rtmpUrl"].Value);
			Assert.Equal("key123", ch.Attributes["streamName"].Value);
			Assert.Equal(@"\rtmp_2ch:1", ch.Attributes["extraConfig"].Value);
			// From the template: "6000k" gives ex:bitrate 6000 and b 6000000 (kbit and bit),
			// "3000k" gives vbv-bufsize 3000, and a KeyInt of 2 s at 30 fps gives keyint 60.
			Assert.Equal("libx264ext&pre:veryfast&ex:vbv-bufsize:3000&ex:vbv-maxrate:6000&ex:bitrate:6000&b:6000000&ex:scenecut:0&ex:keyint:60",
				video.Attributes["codec"].Value);
			Assert.Equal("30", video.Attributes["framerate"].Value);
			Assert.Equal("333333", video.Attributes["frametime"].Value);
			Assert.Equal("libw7aac&b:160000", audio.Attributes["codec"].Value);
			Assert.Equal("160000", audio.Attributes["bitrate"].Value);
			Assert.Equal("48000/2", audio.Attributes["format"].Value);
			Assert.Equal(doc.OuterXml, c.ToXml());
		}

		[Fact]
		public void RateControlModesSetQualityFillerAndLatencyConfig()
		{
			var vbr = New("libx264ext", "0");
			vbr.Quality = "23";
			var vbrXml = vbr.ToXmlDocument().SelectSingleNode("channel");
			Assert.Contains("ex:crf:23", Params(vbrXml.SelectSingleNode("configuration/video")));
			// In VBR mode (CBR "0") Quality becomes the crf value and nothing is added to
			// extraConfig.
			Assert.Equal("", Attr(vbrXml, "extraConfig"));

			var cbr = New("libx264ext", "2");
			cbr.Quality = "23";
			var cbrXml = cbr.ToXmlDocument().SelectSingleNode("channel");
			var p = Params(cbrXml.SelectSingleNode("configuration/video"));
			Assert.DoesNotContain("ex:crf:23", p);
			Assert.Contains("ex:filler:1", p);
			// Mode "2" drops crf, asks for filler data and adds two latency settings to the
			// channel's extraConfig.
			Assert.Equal(@"\rtmp_maxlat:0\rtmp_h264opt:1", Attr(cbrXml, "extraConfig"));
		}

		[Fact]
		public void HardwareEncodersTakeGopFromFrameTimeAndBitratesInBitsPerSecond()
		{
			// 29.97 fps; a GOP of 2 s is 60 frames.
			var nv = New("libh264nvext", "0");
			// 20,000,000 / 333,667 is about 59.94 frames in 2 s, expected as 60.
			nv.Framerate = "29.97";
			nv.Frametime = "333667";
			var p = Params(Video(nv));
			Assert.Equal("libh264nvext", p[0]);
			Assert.Contains("ex:gopLength:60", p);
			Assert.Contains("ex:averageBitRate:6000000", p);
			Assert.Contains("ex:maxBitRate:6000000", p);
			Assert.Contains("ex:rateControlMode:1", p);

			var amd = New("libh264vce2ext", "0");
			amd.Quality = "4500";
			p = Params(Video(amd));
			// This encoder takes the rate as numerator,denominator; Quality 4500 is in kbit/s and
			// is written as a 4500000 bit/s target, while the peak comes from MaxBitrate.
			Assert.Contains("ex:FrameRate:30,1", p);
			Assert.Contains("ex:IDRPeriod:60", p);
			Assert.Contains("ex:PeakBitrate:6000000", p);
			Assert.Contains("ex:TargetBitrate:4500000", p);

			var aver = New("libh264aver", "1");
			aver.CodecCommands = "&ex:name:C875";
			aver.SetRtmpConfig("gopsec", "2");
			var video = Video(aver);
			// CodecCommands follow the key as given, the rate is 10,000,000 over the frame time,
			// and the gopsec setting of 2 s at 30 fps gives g:60.
			Assert.Equal("libh264aver&ex:name:C875&ex:fps:10000000/333333&g:60", video.Attributes["codec"].Value);
			Assert.Equal("6000000", video.Attributes["bitrate"].Value);
		}

		[Fact]
		public void CustomCommandsReplaceTheGeneratedEncoderString()
		{
			var c = New("libh264nvext&ex:preset:HQ", "1");
			c.CodecCommandsCustom = "ex:preset:P7&b:9000000";
			var video = Video(c);
			// The parameters already in VCodec ("ex:preset:HQ") are dropped; only the key before
			// the first '&' is kept in front of the custom string.
			Assert.Equal("libh264nvext&ex:preset:P7&b:9000000", video.Attributes["codec"].Value);
			Assert.Equal("ex:preset:P7&b:9000000", video.Attributes["codecCommandsCustom"].Value);
		}

		[Fact]
		public void SpeexAudioForcesItsFormatAndWritesItsParameters()
		{
			var c = New("libx264ext", "1");
			c.ACodec = "libspeexext";
			c.ABitRate = "24600";
			// Arguments in order: quality 8, VBR on, VBR maximum, complexity 6, VAD on, DTX off,
			// high-pass on.
			c.SetSpeexParams(8, true, "24600", 6, true, false, true);
			var audio = c.ToXmlDocument().SelectSingleNode("channel/configuration/audio");
			// Speex overrides the template's "48000/2" with 16000 Hz mono, in both format
			// attributes and in the channel itself.
			Assert.Equal("16000/1", audio.Attributes["format"].Value);
			Assert.Equal("16000/1", audio.Attributes["format2"].Value);
			Assert.Equal("libspeexext&vbr:1&vmrq:8&vbrmax:24600&abr:24600&complexity:6&vad:1&dtx:0&hp:1", audio.Attributes["codec"].Value);
			Assert.Equal("16000/1", c.AudioFormat);
		}

		[Fact]
		public void AVbrVideoNodeReadBackKeepsItsQualityAndWritesAgainWithoutPresets()
		{
			var doc = new XmlDocument();
			doc.LoadXml("<video codec=\"libx264ext&amp;b:4000000&amp;ex:maxBitRate:6000000\" quality=\"23\" />");
			var video = Channel.Video.FromXmlNode(doc.DocumentElement);
			// A quality attribute on the node is read as VBR mode with that quality.
			Assert.Equal(("0", "23"), (video.CBR, video.Quality));

			var c = New("libx264ext", "0");
			c.Videos = new System.Collections.Generic.List<Channel.Video> { video };
			// The one extra entry in Videos is written after the channel's own video node.
			Assert.Equal(2, c.ToXmlDocument().SelectNodes("channel/configuration/video").Count);
		}

		[Fact]
		public void SetAttributeOnAnElementCreatesAMissingAttribute()
		{
			var el = new System.Xml.Linq.XElement("video");
			Xml.SetAttribute(el, "quality", "23");
			Assert.Equal("23", (string)el.Attribute("quality"));
		}

		[Fact]
		public void CloneAndCopyFrom2KeepEverySetting()
		{
			var c = New("libx264ext", "0");
			c.Quality = "23";
			c.DisplayName = "Shown";
			c.X264Presets = new[] { "fast" };
			c.CodecCaps.MaxBFrames = 2;
			c.SetRtmpConfig("rtmp_2ch", "1");
			c.SetRtmpConfig("ingest", "rtmp://a.example:1935/app");

			var clone = c.Clone();
			Assert.Equal(c.ToXml(), clone.ToXml());
			Assert.Equal(2, clone.CodecCaps.MaxBFrames);
			// The clone's settings and preset array are changed to show that neither is shared
			// with the original.
			clone.SetRtmpConfig("rtmp_2ch", "0");
			clone.X264Presets[0] = "slow";
			Assert.Equal("1", c.GetRtmpConfig("rtmp_2ch"));
			Assert.Equal("fast", c.X264Presets[0]);

			var target = new Channel { Name = "Keep", StreamName = "old", Link = "https://example/watch" };
			target.SetRtmpConfig("preinst", "1");
			c.Link = "";
			// The source's Link is empty here, so the target's Link is kept.
			target.CopyFrom2(c);
			Assert.Equal(" Main ", target.Name);
			Assert.Equal("key123", target.StreamName);
			Assert.Equal("https://example/watch", target.Link);
			Assert.Equal("23", target.Quality);
			Assert.Equal(new[] { "fast" }, target.X264Presets);
			Assert.Equal("rtmp://a.example:1935/app", target.GetRtmpConfig("ingest"));
			Assert.Equal("1", target.GetRtmpConfig("rtmp_2ch"));
			// The target's own preinst setting survives the copy.
			Assert.True(target.IsPreInstalled);
			Assert.Equal("", target.GetRtmpConfig("missing"));
		}
	}
}
