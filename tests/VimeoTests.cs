using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Host;
using Newtonsoft.Json.Linq;
using QuameLix.ControlLibrary;
using Xunit;

namespace Tests
{
	public class VimeoTests : IDisposable
	{
		readonly HostFixture f = new HostFixture();
		static Services.VimeoService Vimeo => HostFixture.Services.Vimeo;
		static readonly Type PropsType = HostFixture.FormType("Vimeo");

		// Read once per process by the add-in: every stop in these tests ends its live event.
		static VimeoTests() => Environment.SetEnvironmentVariable("VIMEOAUTOENDLIVEEVENTONSTOP", "1");

		public VimeoTests()
		{
			// xUnit builds a new instance for each test, so these resets run before every test and
			// undo the changes other tests make.
			Vimeo.HasLiveSubscription = true;
			Vimeo.TeamRole = "Owner";
		}

		/// <summary>Pumps the UI thread's messages until the condition holds (the form loads its account asynchronously).</summary>
		static void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return condition(); }, 10000));

		static LinkLabelEx Link(Form props) => HostFixture.Find<LinkLabelEx>(props, "lnkUsername");

		/// <summary>
		/// Team entries are key/value pairs, and only the keys are compared.
		/// </summary>
		static string[] Teams(Form props) => HostFixture.Find<ComboBox>(props, "cboStreamChannel").Items.Cast<System.Collections.Generic.KeyValuePair<string, string>>().Select(t => t.Key).ToArray();

		/// <summary>Adds a Vimeo channel: the form loads, the user signs in with the link (unless told not to), OK saves.</summary>
		HostChannel AddChannel(bool signIn = true, Action<Form> beforeOk = null)
		{
			f.Session.PropsShown = props =>
			{
				// Either text means the account load has finished: "Sign in" when signed out,
				// "Switch account" when signed in.
				Until(() => Link(props).Text.StartsWith("Sign in") || Link(props).Text.Contains("Switch account"));
				if (signIn) Link(props).PerformLinkClick("authorize");
				beforeOk?.Invoke(props);
				// A callback may already have closed the form, and then OK is skipped and
				// AddChannel returns whatever the session gives for a closed form.
				if (!props.IsDisposed) HostFixture.Click(props, "btnOK");
			};
			return f.Session.AddChannel(PropsType);
		}

		/// <summary>
		/// Live events are matched by stream key, and Single requires exactly one match.
		/// </summary>
		static Services.VimeoService.LiveEvent Event(string key) => Vimeo.Events.Single(e => e.Key == key);

		/// <summary>
		/// The token is read from the host's profile data under the form's ProfileId2. After
		/// sign-out the test expects no access_token there.
		/// </summary>
		string StoredToken(Form props) => (string)JObject.Parse(f.Host.LoadShareServiceData(((BriviRa.Quamelix.AddinFramework.ChannelProps)props).ProfileId2))["access_token"];

		[Fact]
		public void AddingAChannelStartsSignedOutAndListsTheTeamOfTheAccountSignedIn()
		{
			Assert.Contains(HostFixture.Addins(), l => l.DescriptiveName == "Vimeo" && l.Name == "Vimeo.dll");
			// The first channel is added signed in, and the second form must still open signed
			// out. The test signs in itself, so it can read the link text before it changes.
			AddChannel();
			string[] teams = null;
			string account = null, link = null;
			var channel = AddChannel(signIn: false, beforeOk: props =>
			{
				link = Link(props).Text;
				Link(props).PerformLinkClick("authorize");
				teams = Teams(props);
				account = HostFixture.Find<TextBox>(props, "txtUsername").Text;
			});

			Assert.Equal("Sign in to Vimeo", link);
			Assert.Equal(new[] { "Vimeo Streamer (Owner)" }, teams);
			Assert.Equal("Vimeo Streamer (2001)", account);
			Assert.Equal("Vimeo Streamer (Owner)", channel.Channel.StreamChannel);
			// The owner id from the signed-in account, 2001, is saved in the channel's RTMP
			// configuration.
			Assert.Equal("2001", channel.Channel.GetRtmpConfig("owner_id"));
		}

		[Fact]
		public void SigningInSwitchingAccountAndSigningOut()
		{
			string first = null, second = null, shown = null, signedOut = null, tokenAfter = "";
			string[] teamsAfter = null;
			f.Session.PropsShown = props =>
			{
				Until(() => Link(props).Text == "Sign in to Vimeo");
				Link(props).PerformLinkClick("authorize");
				first = StoredToken(props);
				shown = Link(props).Text;
				Link(props).PerformLinkClick("authorize");
				second = StoredToken(props);
				Link(props).PerformLinkClick("deauthorize");
				signedOut = Link(props).Text;
				tokenAfter = StoredToken(props);
				teamsAfter = Teams(props);
				props.Close();
			};
			f.Session.AddChannel(PropsType);

			Assert.Equal("Vimeo Streamer (2001) - Switch account | Sign out", shown);
			Assert.NotNull(first);
			Assert.NotEqual(first, second);
			Assert.NotNull(Vimeo.SignIn.Account(second));
			Assert.Equal("Sign in to Vimeo", signedOut);
			Assert.Null(tokenAfter);
			Assert.Empty(teamsAfter);
		}

		[Fact]
		public void OkChecksTheLiveSubscriptionAndTheTeamRole()
		{
			// Without a live subscription, OK asks whether to save anyway. Answering No keeps the
			// form open, the callback closes it, and AddChannel returns null.
			Vimeo.HasLiveSubscription = false;
			frmMessageBox.AutoAnswer = (text, buttons) => DialogResult.No;
			Assert.Null(AddChannel(beforeOk: props => { HostFixture.Click(props, "btnOK"); props.Close(); }));
			Assert.Contains("This account has no live subscription. Save the channel anyway?", HostFixture.Messages());

			Vimeo.HasLiveSubscription = true;
			// With a Contributor role the save still proceeds, because this time the prompt is
			// answered Yes.
			Vimeo.TeamRole = "Contributor";
			frmMessageBox.AutoAnswer = (text, buttons) => DialogResult.Yes;
			Assert.NotNull(AddChannel());
			Assert.Contains("Your team role cannot create live events. Save the channel anyway?", HostFixture.Messages());
		}

		[Fact]
		public void SetStreamInfoSavesThePagesChoiceAsTheChannelsStreamInfo()
		{
			string payload = null;
			// Keeps the last prestream payload seen. A page that sent no such callback leaves the
			// earlier value in place through the ?? fallback.
			Action<CefForm> seen = page => payload = page.Callbacks.LastOrDefault(c => c.Key == "show-prestream-dialog").Value ?? payload;
			CefForm.PageLoaded += seen;
			try
			{
				var channel = AddChannel(beforeOk: props =>
				{
					HostFixture.AnswerNextPage("start-broadcast", "id=new&title=Saved%20event&streamTitle=Part%201&ingestionType=rtmp&srtEncryptionEnabled=false&useStreamInfo=true");
					HostFixture.Click(props, "btnSetStreamInfo");
				});

				var info = JObject.Parse(channel.Channel.StreamInfo);
				Assert.Equal("Saved event", (string)info["eventTitle"]);
				Assert.Equal("Part 1", (string)info["streamTitle"]);
				Assert.Equal("new", (string)info["eventId"]);
				Assert.Equal("rtmp", (string)info["ingestType"]);
				// useStreamInfo=true in the answer is saved as AlwaysUseThisInfo, capitalised
				// differently from the Twitch stream info.
				Assert.True((bool)info["AlwaysUseThisInfo"]);
			}
			finally { CefForm.PageLoaded -= seen; }
			var shown = JObject.Parse(payload);
			Assert.Equal("editchannel", (string)shown["mode"]);
			// In edit-channel mode the first event offered is the "New live event" choice.
			Assert.Equal("New live event", (string)shown["liveEvents"][0]["liveEvent"]);
		}

		[Fact]
		public void GoingLiveCreatesTheEventThenUpdatesTheSavedOneWithItsIngest()
		{
			var channel = AddChannel();
			// id=new makes the add-in create an event, which is public here and uses RTMPS ingest.
			var live = f.GoLive(channel, "id=new&title=Launch&streamTitle=Part%201&ingestionType=rtmps&srtEncryptionEnabled=false&useStreamInfo=false");
			var evt = Event(live.Args.StreamName);
			try
			{
				Assert.StartsWith("rtmps://127.0.0.1:", live.Args.RtmpUrl);
				Assert.Equal(f.Host.Log.Last(l => l.StartsWith("live:")), $"live: url={live.Args.RtmpUrl} key={evt.Key} link={HostFixture.Services.BaseUrl}/vimeo/video/{evt.Id}");
				Assert.Equal(("Launch", "Part 1", true), (evt.Title, evt.StreamTitle, evt.Public));
				Assert.True(SpinWait.SpinUntil(() => Vimeo.IsLive(evt), 5000));
			}
			finally { f.Session.Stop(live); }

			// Passing the created event's id updates that event instead of creating a new one.
			// Single checks that this owner still has only one "Launch" event, now switched to
			// encrypted SRT.
			live = f.GoLive(channel, $"id={evt.Id}&title=Launch%202&streamTitle=Part%202&ingestionType=srt&srtEncryptionEnabled=true&useStreamInfo=false");
			try
			{
				// With SRT the stream key and passphrase go in the URL's query rather than the
				// path.
				Assert.Equal($"srt://127.0.0.1:{HostFixture.Services.Ingest.Port}?streamid={evt.Key}&passphrase={evt.Passphrase}", live.Args.RtmpUrl);
				Assert.Equal(("Launch 2", "Part 2", true), (evt.Title, evt.StreamTitle, evt.SrtEncrypted));
				Assert.Single(Vimeo.Events, e => e.Owner == 2001 && e.Title.StartsWith("Launch"));
				Assert.True(SpinWait.SpinUntil(() => Vimeo.IsLive(evt), 5000));
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void TheBandwidthTestDeletesItsEventAndTheNextGoLiveDoesNotReuseIt()
		{
			var before = Vimeo.Events.Count;
			var channel = AddChannel(beforeOk: props => ((BriviRa.StreamingSdk.ChannelPropsForm1)props).TestBandwidth());
			// Events only get added, so the event past the earlier count is the one the bandwidth
			// test created.
			var test = Vimeo.Events.Skip(before).Single();
			Assert.True(test.Deleted);
			Assert.False(test.Public);
			Assert.Contains(HostFixture.Messages(), m => m.StartsWith("Bandwidth: "));

			// The prestream dialog is suppressed, so the add-in picks an event itself, and that
			// must not be the deleted test event.
			var live = f.Session.GoLive(channel, suppressPrestreamDialog: true);
			Assert.NotNull(live);
			try { Assert.NotEqual(test.Key, live.Args.StreamName); }
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void StoppingEndsTheLiveEvent()
		{
			var live = f.GoLive(AddChannel(), "id=new&title=Short&ingestionType=rtmp&useStreamInfo=false");
			var evt = Event(live.Args.StreamName);
			Assert.True(SpinWait.SpinUntil(() => Vimeo.IsLive(evt), 5000));
			f.Session.Stop(live);
			// VIMEOAUTOENDLIVEEVENTONSTOP is set for the whole process, so Stop ends the live
			// event.
			Assert.True(evt.Ended);
			Assert.True(SpinWait.SpinUntil(() => !Vimeo.IsLive(evt), 5000));
		}

		[Fact]
		public void TheHostGetsAndSetsStreamInfoAndExchangesACode()
		{
			var channel = AddChannel();
			var live = f.GoLive(channel, "id=new&title=Kept&streamTitle=Part%201&ingestionType=rtmps&useStreamInfo=false");
			var evt = Event(live.Args.StreamName);
			f.Session.Stop(live);
			var auth = f.Session.CreateForm(PropsType, channel.Channel, false).OAuth;
			// Setting only the event id and ingest type must make GetPrestreamParams fill in the
			// titles from that event, and list the fields that are still required.
			Assert.True(auth.SetPrestreamParams($"{{\"eventId\":\"{evt.Id}\",\"ingestType\":\"rtmps\"}}"));
			var info = JObject.Parse(auth.GetPrestreamParams());
			Assert.Equal(("Part 1", "Kept", evt.Id.ToString(), "rtmps"), ((string)info["streamTitle"], (string)info["eventTitle"], (string)info["eventId"], (string)info["ingestType"]));
			Assert.Equal("eventTitle,ingestType", (string)info["requiredFields"]);

			var code = HostFixture.AuthorizationCode("/vimeo/oauth/authorize?response_type=code&client_id=placeholder-VimeoClientId&redirect_uri=" + Uri.EscapeDataString(HostFixture.Services.Settings["PLUGINAUTHCALLBACKURL"]) + "&state=e30%3D");
			var token = JObject.Parse(auth.ExchangeOAuthCodeToToken(code));
			Assert.Equal("Vimeo Streamer (2001)", (string)token["username"]);
			// The storage id is a JSON string that carries the Vimeo user id.
			Assert.Equal("2001", (string)JObject.Parse((string)token["storageId"])["userId"]);
			Assert.NotNull(Vimeo.SignIn.Account((string)token["token"]));
		}

		[Fact]
		public void GoingLiveWithoutALiveSubscriptionGivesTheAddinsMessage()
		{
			var channel = AddChannel();
			Vimeo.HasLiveSubscription = false;
			Assert.Null(f.GoLive(channel, "id=new&title=No&ingestionType=rtmp&useStreamInfo=false"));
			Assert.Contains("This account has no live subscription.", HostFixture.Messages());
		}

		[Fact]
		public void GoingLiveWithATokenTheServiceNoLongerAcceptsAsksToSignInAgain()
		{
			var channel = AddChannel();
			string token = null;
			f.Session.PropsShown = props => { token = StoredToken(props); props.Close(); };
			f.Session.EditChannel(channel);
			Vimeo.SignIn.Revoke(token);
			Assert.Null(f.GoLive(channel, "id=new&title=No&ingestionType=rtmp&useStreamInfo=false"));
			Assert.Contains("Your Vimeo sign-in has expired or is not valid. Please sign in again.", HostFixture.Messages());
		}

		public void Dispose() => f.Dispose();
	}
}
