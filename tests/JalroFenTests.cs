/*
 * Drives the add-in's channel form and going live through a new HostFixture per test, and checks
 * the chosen ingest address, the stream key and that the in-process Twitch service sees the
 * stream. Each test first adds a channel through AddChannel, whose PropsShown handler fills the
 * form and clicks OK. It then goes live or reopens the form. The finally blocks stop any stream
 * they started, so the next test finds the service idle. Dispose hands back to the fixture, which
 * ends pending handlers, disposes the main window and deletes the profile file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using Host;
using QuameLix.ControlLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own fixture and session,
	/// and Dispose runs after each test.
	/// </summary>
	public class JalroFenTests : IDisposable
	{
		readonly HostFixture f = new HostFixture();
		static Services.TwitchService Ivs => HostFixture.Services.Twitch;
		/// <summary>
		/// Set once per class from the add-ins loaded from the tests' folder; First throws if no
		/// add-in is named JalroFen, so the class fails to initialize.
		/// </summary>
		static readonly Type PropsType = HostFixture.FormType("JalroFen");

		/// <summary>Adds a channel as the user would: the form opens, the key and server are entered, OK saves.</summary>
		HostChannel AddChannel(string server, bool multitrack = false, string key = null)
		{
			// The handler is set before AddChannel so it runs when the form is shown. A null key
			// falls back to the service's key, but an empty string is kept, so the empty-key test
			// reaches the form's own check.
			f.Session.PropsShown = props =>
			{
				HostFixture.Find<TextBox>(props, "txtStreamName").Text = key ?? Ivs.IvsStreamKey;
				HostFixture.Find<ComboBox>(props, "cboIngest").SelectedItem = server;
				HostFixture.Find<CheckBox>(props, "chkMultitrack").Checked = multitrack;
				HostFixture.Click(props, "btnOK");
				// When OK's check fails the form stays open; closing it ends the add without a
				// channel, which AnEmptyStreamKeyGivesTheFormsMessage expects as null.
				if (!props.IsDisposed) props.Close();
			};
			return f.Session.AddChannel(PropsType);
		}

		[Fact]
		public void GoingLiveOnAChosenServerStreamsTheKeyToIt()
		{
			var channel = AddChannel("US East: New York, NY (RTMPS)");
			var live = f.Session.GoLive(channel);
			try
			{
				// A named server resolves to the in-process ingest's loopback port, with a
				// trailing slash, unlike the multitrack address below.
				Assert.Equal($"rtmps://127.0.0.1:{HostFixture.Services.Ingest.Port}/app/", live.Url);
				Assert.Equal(Ivs.IvsStreamKey, live.Args.StreamName);
				// The service sees the stream only after the connection is made, so the test polls
				// for up to five seconds.
				Assert.True(SpinWait.SpinUntil(() => Ivs.IsLiveWith(Ivs.IvsStreamKey), 5000));
			}
			finally { if (live != null) f.Session.Stop(live); }
		}

		[Theory]
		[InlineData("Auto (RTMPS Recommended)", "auto-rtmps", "rtmps://")]
		[InlineData("Auto (RTMP)", "auto-rtmp", "rtmp://")]
		public void GoingLiveOnAutoTakesTheServerThePingTestChoseAmongThoseOfItsProtocol(string server, string preferred, string scheme)
		{
			var live = f.Session.GoLive(AddChannel(server));
			try
			{
				// On Auto the ping test logs its pick exactly once, so Single fails on zero or
				// repeated log lines.
				Assert.StartsWith("ingest chosen: ", f.Host.Log.Single(l => l.StartsWith("ingest chosen")));
				Assert.Equal(preferred, live.Args.Channel.PreferredRtmpUrl);
				Assert.Equal(Ivs.Ingests.Count, live.Args.Ingests.Values.Count(url => url.StartsWith(scheme)));
				Assert.Equal(2 + Ivs.Ingests.Count, live.Args.Ingests.Count);
				// The stream goes to the address the ping test wrote to AutoIngestUrl.
				Assert.Equal(live.Args.AutoIngestUrl, live.Url);
				Assert.Equal(Ivs.IvsStreamKey, live.Args.StreamName);
				Assert.True(SpinWait.SpinUntil(() => Ivs.IsLiveWith(Ivs.IvsStreamKey), 5000));
			}
			finally { if (live != null) f.Session.Stop(live); }
		}

		/// <summary>A channel with no preferred address is on the form's default, Auto (RTMPS Recommended).</summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void MultitrackVideoTakesTheEncoderTracksEndpointAndKeyFromTheClientConfiguration(bool noPreferredAddress)
		{
			// The stage width is expected to be sent back as preferences width in the client
			// configuration request.
			f.Host.StageResolution = "1280,720";
			var channel = AddChannel("Auto (RTMPS Recommended)", multitrack: true);
			if (noPreferredAddress) channel.Channel.PreferredRtmpUrl = null;
			var live = f.Session.GoLive(channel);
			try
			{
				// Services are static and shared by all tests, so earlier requests may be listed;
				// Last takes the one this test's GoLive sent.
				var request = Ivs.ClientConfigurationRequests.Last();
				Assert.Equal("2024-06-04", (string)request["schema_version"]);
				Assert.Equal(1280, (int)request["preferences"]["width"]);
				var ch = live.Args.Channel;
				// Encoder settings come from the service's answer, not from the form.
				Assert.Equal("1382k", ch.MaxBitrate);
				Assert.Equal("p5", ch.Preset);
				Assert.Equal(new[] { 480, 360 }, ch.Videos.Select(v => v.VideoHeight));
				Assert.Equal(("17", "44100/2", "160000"), (ch.AudioFormat, ch.AudioFormat2, ch.ABitRate));
				Assert.Equal($"rtmps://127.0.0.1:{HostFixture.Services.Ingest.Port}/app", live.Url);
				// The key is sent with a clientConfigId query appended, yet the service still
				// counts the plain key as live.
				Assert.StartsWith(Ivs.IvsStreamKey + "?clientConfigId=", live.Args.StreamName);
				Assert.True(SpinWait.SpinUntil(() => Ivs.IsLiveWith(Ivs.IvsStreamKey), 5000));
			}
			finally { if (live != null) f.Session.Stop(live); }
		}

		[Fact]
		public void MultitrackVideoWithAKeyTheServiceDoesNotKnowGivesItsMessage()
		{
			// GoLive returns null when the service refuses the key, and the service's message
			// text, markup included, reaches the message box.
			Assert.Null(f.Session.GoLive(AddChannel("US West: San Francisco, CA (RTMPS)", multitrack: true, key: "sk_unknown")));
			Assert.Contains("<p>The stream key is not valid.</p>", HostFixture.Messages());
		}

		[Fact]
		public void AnEmptyStreamKeyGivesTheFormsMessage()
		{
			Assert.Null(AddChannel("Auto (RTMP)", key: ""));
			Assert.Contains("Enter the stream key of your channel.", HostFixture.Messages());
		}

		[Fact]
		public void TheServerListHasTheServicesServersAfterTheAutoEntriesAndTheLocationsAreRefreshed()
		{
			// The config sits beside the add-in's assembly. Its empty locations url is pointed at
			// the service so the form fetches the list, and the original text is written back in
			// finally because later tests read the same file.
			var config = Path.Combine(Path.GetDirectoryName(PropsType.Assembly.Location), "JalroFen.config.xml");
			var original = File.ReadAllText(config);
			File.WriteAllText(config, original.Replace("<locations url=\"\">", $"<locations url=\"{HostFixture.Services.BaseUrl}/twitch/ingest/locations\">"));
			try
			{
				object[] servers = null;
				f.Session.PropsShown = props =>
				{
					// The items are read while the form is shown, and it is closed without OK, so
					// no channel is added.
					servers = HostFixture.Find<ComboBox>(props, "cboIngest").Items.Cast<object>().ToArray();
					props.Close();
				};
				f.Session.AddChannel(PropsType);

				// The RTMPS entries come first and the RTMP entries follow, so the first RTMP
				// entry sits at 2 + count. With 3 ingests there are 8 entries and it is at index
				// 5.
				Assert.Equal(new object[] { "Auto (RTMPS Recommended)", "Auto (RTMP)", "US West: San Francisco, CA (RTMPS)" }, servers.Take(3));
				Assert.Equal("US West: San Francisco, CA (RTMP)", servers[2 + Ivs.Ingests.Count]);
				Assert.Equal(2 + 2 * Ivs.Ingests.Count, servers.Length);
				// Fetching the list also rewrites the config's location names to the service's
				// ingest names, in the same order.
				var locations = System.Xml.Linq.XDocument.Load(config).Root.Element("locations").Elements("location").Select(l => (string)l.Attribute("name"));
				Assert.Equal(Ivs.Ingests.Select(i => i.name), locations);
			}
			finally { File.WriteAllText(config, original); }
		}

		[Fact]
		public void TheChosenServerIsOfferedAgainNextTime()
		{
			var channel = AddChannel("Europe: Frankfurt, DE (RTMP)");
			string offered = null;
			f.Session.PropsShown = props =>
			{
				offered = (string)HostFixture.Find<ComboBox>(props, "cboIngest").SelectedItem;
				props.Close();
			};
			// EditChannel reopens the form on the saved channel; the item selected on opening
			// shows that the server was stored.
			f.Session.EditChannel(channel);
			Assert.Equal("Europe: Frankfurt, DE (RTMP)", offered);
		}

		[Fact]
		public void StoppingRunsTheStopHooksAndEnablesTheMainMenu()
		{
			var live = f.Session.GoLive(AddChannel("US West: San Francisco, CA (RTMP)"));
			Assert.True(SpinWait.SpinUntil(() => Ivs.IsLiveWith(Ivs.IvsStreamKey), 5000));
			// The menu is disabled through the host first, so Stop can be seen turning it back on.
			f.Host.CallFunction2("disable-mainmenu");
			f.Session.Stop(live);
			Assert.True(f.Host.MainMenuEnabled);
			Assert.True(SpinWait.SpinUntil(() => !Ivs.IsLiveWith(Ivs.IvsStreamKey), 5000));
		}

		public void Dispose() => f.Dispose();
	}
}
