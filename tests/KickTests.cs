/*
 * Exercises the Kick add-in end to end against the in-process Kick service: signing in through
 * Authorize, the form's checks on OK, stream info set through the pre-stream page, going live, the
 * viewer monitor and the stop hooks. Most tests add a signed-in channel through the fixture's
 * AddChannel, whose steps click Authorize first and then run a per-test callback before OK. Page
 * answers are queued with AnswerNextPage before the page loads. Changes to shared service state or
 * to environment variables are undone in finally blocks, because the services run once for the
 * whole run.
 */
using System.Threading;
using System;
using System.Linq;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using Host;
using QuameLix.ControlLibrary;
using Xunit;

namespace Tests
{
	/// <summary>
	/// xUnit makes one instance per test, so each test signs in on a fresh session and profile.
	/// </summary>
	public class KickTests : IDisposable
	{
		readonly HostFixture f = new HostFixture();
		static Services.KickService Kick => HostFixture.Services.Kick;
		static readonly Type PropsType = HostFixture.FormType("Kick");

		/// <summary>Adds a Kick channel as the user would: the form opens, Authorize signs in through the browser, OK saves.</summary>
		HostChannel AddSignedInChannel(Action<Form> beforeOk = null) => f.AddChannel(PropsType, props => { HostFixture.Click(props, "btnAuthorize"); beforeOk?.Invoke(props); });

		/// <summary>The start-broadcast parameters the pre-stream page answers with when going live.</summary>
		const string StartBroadcast = "title=Live%20now&category=4&useStreamInfo=false&tags=%5B%22fun%22%5D";

		[Fact]
		public void AddingAChannelListsKickAndShowsTheSignedInAccountsChannel()
		{
			// Single fails if the add-in is loaded zero times or more than once.
			var lib = HostFixture.Addins().Single(l => l.DescriptiveName == "Kick");
			Assert.Equal("Kick.dll", lib.Name);
			Assert.NotNull(global::Kick.Props.ServiceIcon);
			string listed = null;
			// The combo box is read before OK, while the form lists the signed-in account's
			// channels.
			var channel = AddSignedInChannel(props => listed = HostFixture.Find<ComboBox>(props, "cboStreamChannel").Text);

			Assert.Equal("kickstreamer", listed);
			Assert.Equal("kickstreamer", channel.Channel.Username);
			Assert.Equal("kickstreamer", channel.Channel.StreamChannel);
			Assert.Equal(Kick.StreamKey, channel.Channel.StreamName);
			Assert.StartsWith("rtmps://127.0.0.1:", channel.Channel.RtmpUrl);
		}

		[Fact]
		public void SigningOutRevokesTheTokenAndShowsSignedOut()
		{
			string signedIn = null, signedOut = null, token = null;
			AddSignedInChannel(props =>
			{
				// The token is captured while signed in, so the service can be asked afterwards
				// whether it was revoked; a second Authorize click signs out.
				signedIn = HostFixture.Find<TextBox>(props, "txtUsername").Text;
				token = global::Kick.ApiBase.Kick.AccessTokenInstance.access_token;
				HostFixture.Click(props, "btnAuthorize");
				signedOut = HostFixture.Find<TextBox>(props, "txtUsername").Text;
				// Closing instead of clicking OK leaves no channel, which the host log shows
				// below.
				props.Close();
			});

			Assert.Equal("kickstreamer", signedIn);
			// After sign-out the username box shows the text lblClickAuthorize itself.
			Assert.Equal("lblClickAuthorize", signedOut);
			Assert.True(Kick.SignIn.Find(token).Revoked);
			Assert.Null(global::Kick.ApiBase.Kick.AccessTokenInstance);
			Assert.DoesNotContain(f.Host.Log, l => l.StartsWith("channel added"));
		}

		[Fact]
		public void OkKeepsH264EncodersCapsTheBitrateAndLowersTheStageResolution()
		{
			// 2560,1440 is above what the form allows, so OK is expected to warn and lower the
			// stage to 1920,1080.
			f.Host.StageResolution = "2560,1440";
			string[] codecs = null;
			decimal maxBitrate = 0;
			var channel = AddSignedInChannel(props =>
			{
				// The items are key-value pairs; only the keys are compared, in order.
				codecs = HostFixture.Find<ComboBox>(props, "cboCodec").Items.Cast<System.Collections.Generic.KeyValuePair<string, string>>().Select(c => c.Key).ToArray();
				maxBitrate = HostFixture.Find<NumericUpDown>(props, "numMaxBitrate").Maximum;
			});

			Assert.Equal(new[] { Channel.X264EncoderKey, Channel.NVENCExtEncoderKey, Channel.QuickSync2ExtEncoderKey, Channel.VideoCodecEngine2ExtEncoderKey }, codecs);
			Assert.Equal(8000, maxBitrate);
			Assert.Contains("msgStageResolutionIsHigherThanSupported", HostFixture.Messages());
			Assert.Equal("1920,1080", f.Host.StageResolution);
			Assert.NotNull(channel);
		}

		[Fact]
		public void OkWithoutAChannelGivesTheFormsMessage()
		{
			// Without Authorize no channel is chosen, so OK shows the message and keeps the form
			// open. Closing it makes AddChannel return null.
			f.Session.PropsShown = props => { HostFixture.Click(props, "btnOK"); props.Close(); };
			Assert.Null(f.Session.AddChannel(PropsType));
			Assert.Contains("StreamChannelIsEmpty", HostFixture.Messages());
		}

		[Fact]
		public void SetStreamInfoSavesTitleCategoryAndTagsAsTheChannelsStreamInfo()
		{
			var channel = AddSignedInChannel(props =>
			{
				// The answer is queued before the click so that the page the button opens receives
				// it. category and useStreamInfo come back as categoryId and alwaysUseThisInfo in
				// the saved JSON.
				HostFixture.AnswerNextPage("start-broadcast", "title=Saved%20title&category=5&useStreamInfo=true&tags=%5B%22chill%22%5D");
				HostFixture.Click(props, "btnSetStreamInfo");
			});

			// categoryId is saved as a string, hence the string comparison with "5".
			var info = BriviRa.Quamelix.AddinFramework.Utils.FromJson<Newtonsoft.Json.Linq.JObject>(channel.Channel.StreamInfo);
			Assert.Equal("Saved title", (string)info["title"]);
			Assert.Equal("5", (string)info["categoryId"]);
			Assert.True((bool)info["alwaysUseThisInfo"]);
			Assert.Equal(new[] { "chill" }, info["tags"].ToObject<string[]>());
		}

		[Fact]
		public void SetStreamInfoShowsThePageAlsoWhenTheDefaultCategoryIsNotFound()
		{
			var justChatting = Kick.Categories.Single(c => c.name == "Just Chatting");
			// The category is removed under a lock on the shared services so the page must open
			// without its default; finally puts it back at the front of the list.
			lock (HostFixture.Services) Kick.Categories.Remove(justChatting);
			string[] sent = null;
			// WhenShown polls for a visible StreamPopup, records the calls the add-in sent to its
			// page, and closes it. show-prestream-dialog among them shows the page was opened.
			HostFixture.WhenShown("StreamPopup", popup => { sent = ((CefForm)popup).Callbacks.Select(c => c.Key).ToArray(); popup.Close(); });
			try { AddSignedInChannel(props => HostFixture.Click(props, "btnSetStreamInfo")); }
			finally { lock (HostFixture.Services) Kick.Categories.Insert(0, justChatting); }
			Assert.Contains("show-prestream-dialog", sent);
		}

		[Fact]
		public void GoingLivePatchesThePagesInfoAndShowsAddressKeyAndLink()
		{
			var channel = AddSignedInChannel();
			// The page answers with StartBroadcast, so its title, category 4 and tag fun must all
			// reach the service.
			var live = f.GoLive(channel, StartBroadcast);
			try
			{
				Assert.Equal(channel.Channel.RtmpUrl, live.Args.RtmpUrl);
				Assert.Equal(Kick.StreamKey, live.Args.StreamName);
				Assert.Equal("https://kick.com/kickstreamer", live.Args.ShareLink);
				Assert.Equal("Live now", Kick.Title);
				Assert.Equal(4, Kick.CategoryId);
				Assert.Equal(new[] { "fun" }, Kick.Tags);
				Assert.True(SpinWait.SpinUntil(() => Kick.IsLive, 5000));
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void WithThePageSuppressedTheSavedStreamInfoIsPatched()
		{
			var channel = AddSignedInChannel();
			channel.Channel.StreamInfo = "{\"title\":\"Saved\",\"categoryId\":\"15\",\"alwaysUseThisInfo\":true,\"tags\":[\"a\"]}";
			// With the page suppressed the saved info is used, and the string categoryId "15"
			// reaches the service as the number 15.
			var live = f.Session.GoLive(channel, suppressPrestreamDialog: true);
			try
			{
				Assert.NotNull(live);
				Assert.Equal("Saved", Kick.Title);
				Assert.Equal(15, Kick.CategoryId);
			}
			finally { if (live != null) f.Session.Stop(live); }

			// With no stream info saved, the service's title is kept.
			channel.Channel.StreamInfo = null;
			// Stop takes GoLive's result directly, so this second run relies on going live
			// succeeding.
			f.Session.Stop(f.Session.GoLive(channel, suppressPrestreamDialog: true));
			Assert.Equal("Saved", Kick.Title);
		}

		[Fact]
		public void ThePagesCategorySearchAndTagSuggestionsAreAnswered()
		{
			var channel = AddSignedInChannel();
			// The saved tags feed the suggestions: q=M matches music and minecraft regardless of
			// case, but not chat.
			channel.Channel.StreamInfo = "{\"title\":\"t\",\"categoryId\":\"15\",\"tags\":[\"music\",\"minecraft\",\"chat\"]}";
			CefForm page = null;
			Action<CefForm> lookups = p =>
			{
				page = p;
				// mine finds Minecraft with id 4, nomatch gives an empty value, and close-dialog
				// ends the page without starting, so GoLive returns null.
				p.SendPageCall("category-lookup", "q=mine");
				p.SendPageCall("category-lookup", "q=nomatch");
				p.SendPageCall("tags-lookup", "q=M&requestId=7");
				p.SendPageCall("close-dialog", "");
			};
			// PageLoaded is a static event, so the handler is removed in finally; otherwise it
			// would also fire for later tests' pages.
			CefForm.PageLoaded += lookups;
			try { Assert.Null(f.Session.GoLive(channel)); }
			finally { CefForm.PageLoaded -= lookups; }

			// Callbacks keep what the add-in sent back to the page; only the lookup answers are
			// checked.
			var callbacks = page.Callbacks.Where(c => c.Key.EndsWith("-lookup-callback")).Select(c => c.Value).ToList();
			Assert.Contains("{\"value\":{\"4\":\"Minecraft\"}}", callbacks);
			Assert.Contains("{\"value\":{}}", callbacks);
			Assert.Contains("{\"requestId\":\"7\",\"results\":[\"music\",\"minecraft\"]}", callbacks);
		}

		[Fact]
		public void TheMonitorShowsTheLiveStreamsViewerCount()
		{
			var live = f.GoLive(AddSignedInChannel(), StartBroadcast);
			try
			{
				Assert.True(SpinWait.SpinUntil(() => Kick.IsLive, 5000));
				var before = Kick.Viewers;
				// Each watch request adds a viewer at the service. Poll is called directly so the
				// count is read now; for example 3 before gives 5.
				HostFixture.Get("/kick/watch/kickstreamer");
				HostFixture.Get("/kick/watch/kickstreamer");
				((BriviRa.StreamingSdk.StreamMonitor)live.Monitor).Poll();
				Assert.Equal(before + 2, live.Monitor.Viewers);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void StoppingRunsTheStopHooksAndEnablesTheMainMenu()
		{
			var live = f.GoLive(AddSignedInChannel(), StartBroadcast);
			// The menu is disabled first so Stop can be seen enabling it again.
			f.Host.CallFunction2("disable-mainmenu");
			f.Session.Stop(live);
			Assert.True(f.Host.MainMenuEnabled);
			Assert.True(SpinWait.SpinUntil(() => !Kick.IsLive, 5000));
		}

		[Fact]
		public void TheHostGetsAndSetsStreamInfoAsJson()
		{
			var channel = AddSignedInChannel();
			// A form made on the saved channel gives direct access to its OAuth object, and it is
			// disposed at the end.
			var props = f.Session.CreateForm(PropsType, channel.Channel, false);
			// With no stream info saved every field comes back as null or false; after a set, the
			// given JSON is returned as stored, with no fields filled in.
			Assert.Equal("{\"title\":null,\"categoryId\":null,\"alwaysUseThisInfo\":false,\"tags\":null}", props.OAuth.GetPrestreamParams());
			Assert.True(props.OAuth.SetPrestreamParams("{\"title\":\"x\"}"));
			Assert.Equal("{\"title\":\"x\"}", props.OAuth.GetPrestreamParams());
			props.Dispose();
		}

		[Fact]
		public void GoingLiveSignedOutGivesTheAddinsMessage()
		{
			var channel = AddSignedInChannel();
			// The token is cleared and empty share data is stored for the profile, so there is
			// nothing to sign in with and GoLive returns null with the expired message.
			global::Kick.ApiBase.Kick.ClearAccessToken();
			f.Host.StoreShareServiceData(f.Session.CreateForm(PropsType, channel.Channel, false).ProfileId2, "{}");
			Assert.Null(f.Session.GoLive(channel));
			Assert.Contains("msgAuthExpiredOrInvalid", HostFixture.Messages());
		}

		/// <summary>The token is refused, or cannot be checked as the service cannot be reached.</summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ATokenTheServiceRefusesIsCheckedAndTheStreamStartsOnTheSavedKey(bool serviceDown)
		{
			var channel = AddSignedInChannel();
			// A free port with nothing listening leaves the API unreachable; in the other case the
			// token is marked revoked at the service.
			if (serviceDown) Environment.SetEnvironmentVariable("KICKAPIURL", $"http://127.0.0.1:{Services.ServiceHost.FreePort()}/kick/api/public/v1");
			else Kick.SignIn.Find(global::Kick.ApiBase.Kick.AccessTokenInstance.access_token).Revoked = true;
			LiveStream live;
			try { live = f.GoLive(channel, StartBroadcast); }
			finally { Environment.SetEnvironmentVariable("KICKAPIURL", HostFixture.Services.Settings["KICKAPIURL"]); }
			// Either way the stream starts on the saved key, and the failed channel update is
			// reported in a message.
			Assert.NotNull(live);
			f.Session.Stop(live);
			Assert.Contains("msgPatchChannels_APIError", HostFixture.Messages());
		}

		public void Dispose() => f.Dispose();
	}
}
