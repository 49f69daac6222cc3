/*
 * Checks how an add-in reads its XML configuration: a file named after its assembly or set
 * explicitly, attribute lookups by XPath with a default, a backslash-separated extra-config
 * string, codec capabilities found by codec name or key, and fallback to the host's config beside
 * the entry assembly. Each test writes its files through WithFile, which deletes them afterwards
 * so no file outlives its test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BriviRa.Quamelix.AddinFramework;
using Xunit;

namespace Tests
{
	public class AddinConfigTests
	{
		class Auth : OAuth { }

		/// <summary>
		/// Codec node used by two tests; framerates holds value|label pairs, and the assertions
		/// expect only three entries from its five, so the repeated 30 and the non-numeric x give
		/// none.
		/// </summary>
		const string Codecs = @"<videoCodecs>
			<videoCodec name='x264' key='libx264ext' maxEncode='2' framerates='30|30 fps,60,29.97|29.97 fps,30,x' fpsWarnOnly='1'>
				<resolutions>
					<resolution width='1920' height='1080' selected='1' available='1' desc='Full HD' maxFPS='60'/>
					<resolution width='1280' height='720' available='1' maxFPS='29.97'/>
				</resolutions>
			</videoCodec>
		</videoCodecs>";

		// Writes a config file, runs the test and deletes the file again.
		static void WithFile(string path, string xml, Action test)
		{
			// Fails rather than overwrite, and then delete, a file the test did not create.
			Assert.False(File.Exists(path), path + " exists already");
			File.WriteAllText(path, xml);
			try { test(); }
			finally { File.Delete(path); }
		}

		static Auth WithConfig(string path) => new Auth { ConfigFile = path };

		[Fact]
		public void AddinConfigBesideTheAssemblyIsReadAndWritten()
		{
			// The default path is the assembly path with its extension replaced, so x.dll becomes
			// x.config.xml.
			var file = Path.ChangeExtension(typeof(Auth).Assembly.Location, ".config.xml");
			WithFile(file, @"<config maxRtmpResponseTime='20'><locations>
				<location name='East' url='rtmp://east.example/app'/><location name='West' url='rtmp://west.example/app'/>
				</locations></config>", () => {
				var auth = new Auth();
				Assert.Equal(file, auth.ConfigFile);
				Assert.Equal("20", auth.GetConfig("config", "maxRtmpResponseTime", "15"));
				// A path that selects no node yields the default instead of an error.
				Assert.Equal("15", auth.GetConfig("config/missing", "maxRtmpResponseTime", "15"));
				// A Default target comes first, then the configured locations in file order.
				Assert.Equal(new[] { "Default", "East", "West" }, auth.GetRtmpTargets().Keys);
				Assert.Equal("rtmp://west.example/app", auth.GetRtmpTargets()["West"]);

				auth.SetConfig("config", "maxRtmpResponseTime", "30");
				// A fresh instance rereads the file, so SetConfig must have written it to disk.
				Assert.Equal("30", new Auth().GetConfig("config", "maxRtmpResponseTime", "15"));
				Assert.Contains("West", new Auth().GetConfig("config/locations"));
			});
		}

		[Fact]
		public void ExtraConfigKeysMatchIgnoringCaseAndValuesKeepTheirColons()
		{
			var file = Path.GetTempFileName();
			// GetTempFileName creates the file, so it is deleted to let WithFile write under that
			// unique name.
			File.Delete(file);
			// Pairs split on backslashes and then at their first colon only; an empty value and a
			// pair with no colon both count as absent.
			WithFile(file, @"<config><channel extraConfig='rtmp_2ch:1\Ingest:rtmp://a.example:1935/app\empty:\flag'/></config>", () => {
				var auth = WithConfig(file);
				Assert.Equal("1", auth.GetExtraConfig("rtmp_2ch", "0"));
				// The key matches ignoring case, and the value keeps its later colons.
				Assert.Equal("rtmp://a.example:1935/app", auth.GetExtraConfig("ingest", null));
				Assert.Equal("d", auth.GetExtraConfig("empty", "d"));
				Assert.Equal("d", auth.GetExtraConfig("flag", "d"));
				Assert.Equal("d", auth.GetExtraConfig("missing", "d"));
			});
		}

		[Fact]
		public void CodecCapabilitiesComeFromTheCodecNodeByNameOrKey()
		{
			var file = Path.GetTempFileName();
			File.Delete(file);
			WithFile(file, "<config>" + Codecs + "</config>", () => {
				var auth = WithConfig(file);
				// The same node answers by its key here and by its name below.
				Assert.Equal(2, auth.GetMaxEncode("libx264ext"));
				var fps = auth.GetSupportedFramerates3("x264", out var warnOnly);
				Assert.True(warnOnly);
				Assert.Equal(new[] { "30 fps", "60", "29.97 fps" }, fps.Keys);
				Assert.Equal(new[] { 30m, 60m, 29.97m }, fps.Values);
				var res = auth.GetSupportedResolutions("libx264ext");
				Assert.Equal(new[] { "1920x1080", "1280x720" }, res.Select(r => r.Width + "x" + r.Height));
				Assert.True(res[0].Selected);
				Assert.Equal("Full HD", res[0].Desc);
				Assert.Equal(29.97m, res[1].MaxFPS);
			});
		}

		[Fact]
		public void SettingsMissingFromTheAddinConfigFallBackToTheHostDefaultConfig()
		{
			var plugin = Path.GetTempFileName();
			File.Delete(plugin);
			// The host's fallback file sits beside the entry assembly, so the test creates and
			// removes it there.
			var host = Path.ChangeExtension(Assembly.GetEntryAssembly().Location, ".config.xml");
			// The add-in's codec nodes: one has only a key; x264 is found but has no maxEncode,
			// no usable frame rate and no resolutions.
			var pluginXml = @"<config><videoCodecs><videoCodec key='libh264nvext' maxEncode='1'/>
				<videoCodec name='x264' key='libx264ext' framerates='x,y'/></videoCodecs></config>";
			var hostXml = "<config><locations><location name='Host' url='rtmp://host.example/app'/></locations>" + Codecs + "</config>";
			WithFile(host, hostXml, () => WithFile(plugin, pluginXml, () => {
				var auth = WithConfig(plugin);
				// The add-in's x264 node has no maxEncode, usable frame rate or resolutions, so
				// each value comes from the host's node.
				Assert.Equal(2, auth.GetMaxEncode("x264"));
				Assert.Equal(new[] { 30m, 60m, 29.97m }, auth.GetSupportedFramerates3("libx264ext", out _).Values);
				Assert.Equal(2, auth.GetSupportedResolutions("x264").Count);
				Assert.Equal("rtmp://host.example/app", auth.GetRtmpTargets()["Host"]);
				// A codec in neither file gives 0 for the encode count and null for the lists.
				Assert.Equal(0, auth.GetMaxEncode("none"));
				Assert.Null(auth.GetSupportedFramerates3("none", out _));
				Assert.Null(auth.GetSupportedResolutions("none"));

				// No add-in config at all: the host's config is the whole config.
				var bare = WithConfig(plugin + ".missing");
				// With no add-in file, ConfigFile is null and the host's document stands in its
				// place.
				Assert.Null(bare.ConfigFile);
				Assert.Equal("Host", bare.GetXmlConfig().SelectSingleNode("config/locations/location/@name").Value);
				Assert.Contains("Host", bare.GetConfig("config/locations"));
			}));
		}
	}
}
