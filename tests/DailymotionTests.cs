/*
 * Drives the Dailymotion add-in through the test host and its local services: adding a channel by
 * clicking through the properties form, signing in and out, token refresh, ingest choice, going
 * live, the game picker, the bandwidth test, ad breaks, video deletion and the service's errors.
 * Each test gets its own HostFixture, while the service state under HostFixture.Services is static
 * and shared, so tests that change it put it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Host;
using Newtonsoft.Json.Linq;
using Services;
using Xunit;

namespace Tests
{
	public class DailymotionTests : IDisposable
	{
		/// <summary>
		/// xUnit builds one instance per test and calls Dispose afterwards, so each test gets a
		/// fresh fixture.
		/// </summary>
		readonly HostFixture f = new HostFixture();
		static DailymotionService Dm => HostFixture.Services.Dailymotion;
		static readonly Type PropsType = HostFixture.FormType("Dailymotion");

		/// <summary>Adds a channel as the user would: Sign in through the browser, choose the live video and the ingest, OK.</summary>
		HostChannel AddChannel(string video = "Morning news", string ingest = "Paris", Action<Form> beforeOk = null)
		{
			// The host calls PropsShown when it opens the form; sign-in comes first so the video
			// and ingest lists are filled before anything is chosen.
			f.Session.PropsShown = props =>
			{
				HostFixture.Click(props, "btnAuthorize");
				Choose(props, "cboStreamChannel", video);
				Choose(props, "cboIngest", ingest);
				beforeOk?.Invoke(props);
				// beforeOk may close the form itself, so OK is clicked only while it is still
				// open.
				if (!props.IsDisposed) HostFixture.Click(props, "btnOK");
			};
			return f.Session.AddChannel(PropsType);
		}

		static void Choose(Form form, string combo, string key)
		{
			var box = HostFixture.Find<ComboBox>(form, combo);
			// Selects by key; a key not in the list gives index -1, which clears the selection.
			box.SelectedIndex = Keys(box).IndexOf(key);
		}

		static List<string> Keys(ComboBox box) => box.Items.Cast<KeyValuePair<string, string>>().Select(kv => kv.Key).ToList();

		static DailymotionService.Video Video(string id) => Dm.Videos.Single(v => v.id == id);

		/// <summary>
		/// The add-in saves its profile in the host's share-service data under the form's ServiceId
		/// followed by the account name.
		/// </summary>
		JObject Profile(HostChannel channel) => JObject.Parse(f.Host.LoadShareServiceData(f.Session.CreateForm(PropsType, channel.Channel, false).ServiceId + DailymotionService.UserName));

		/// <summary>
		/// Polls for up to five seconds, as the stream reaches the ingest after GoLive has
		/// returned.
		/// </summary>
		static bool Live(DailymotionService.Video video) => SpinWait.SpinUntil(() => Dm.IsLive(video), 5000);

		[Fact]
		public void TheHostListsDailymotionAndAddOpensItsForm()
		{
			Form shown = null;
			f.Session.PropsShown = props => { shown = props; props.Close(); };
			// Closing the form without OK adds no channel, so AddChannel returns null.
			Assert.Null(f.Session.AddChannel(PropsType));
			Assert.Equal("frmDailyMotion", shown.GetType().Name);
			Assert.Equal("DailyMotion.dll", PropsType.Assembly.ManifestModule.Name);
		}

		[Fact]
		public void SigningInShowsTheAccountAndSigningOutRevokesTheToken()
		{
			string signedIn = null, signedOut = null, token = null;
			f.Session.PropsShown = props =>
			{
				HostFixture.Click(props, "btnAuthorize");
				signedIn = HostFixture.Find<TextBox>(props, "txtUsername").Text;
				// Read between the two clicks, because the second click on the same button signs
				// out.
				token = (string)JObject.Parse(f.Host.LoadShareServiceData(props.ServiceId + DailymotionService.UserName))["access_token"];
				HostFixture.Click(props, "btnAuthorize");
				signedOut = HostFixture.Find<TextBox>(props, "txtUsername").Text;
				props.Close();
			};
			f.Session.AddChannel(PropsType);

			Assert.Equal(DailymotionService.UserName, signedIn);
			Assert.Equal("Sign in to choose a live video", signedOut);
			// Signing out must revoke the token on the service, not just clear the form.
			Assert.True(Dm.SignIn.Find(token).Revoked);
		}

		[Fact]
		public void AnExpiredTokenIsRefreshedAndSaved()
		{
			var channel = AddChannel();
			var old = (string)Profile(channel)["access_token"];
			// Expiring the saved token makes GoLive refresh it; the new token must then be written
			// back to the profile.
			Dm.SignIn.Expire(old);

			var live = f.Session.GoLive(channel);
			Assert.NotNull(live);
			f.Session.Stop(live);
			var renewed = (string)Profile(channel)["access_token"];
			Assert.NotEqual(old, renewed);
			Assert.NotNull(Dm.SignIn.Account(renewed));
		}

		[Fact]
		public void AnAccountThatCannotStreamLiveGetsTheAddinsMessage()
		{
			// SignInAs is shared service state, so the finally block restores the normal user for
			// later tests.
			Dm.SignInAs = DailymotionService.ViewerName;
			try
			{
				string shown = null;
				f.Session.PropsShown = props =>
				{
					HostFixture.Click(props, "btnAuthorize");
					shown = HostFixture.Find<TextBox>(props, "txtUsername").Text;
					props.Close();
				};
				f.Session.AddChannel(PropsType);
				Assert.Contains("You are not allowed to create live streams.", HostFixture.Messages());
				Assert.Equal("Sign in to choose a live video", shown);
			}
			finally { Dm.SignInAs = DailymotionService.UserName; }
		}

		[Fact]
		public void TheFormListsTheLiveVideosAndIngestsAndOkSavesTheChoice()
		{
			List<string> videos = null, ingests = null;
			var channel = AddChannel("Speedrun night", "Singapore", props =>
			{
				videos = Keys(HostFixture.Find<ComboBox>(props, "cboStreamChannel"));
				ingests = Keys(HostFixture.Find<ComboBox>(props, "cboIngest"));
			}).Channel;

			Assert.Equal(new[] { "Morning news", "Speedrun night" }, videos);
			// lblAutoIngest is the key of the automatic-ingest entry, listed ahead of the named
			// ingests.
			Assert.Equal(new[] { "lblAutoIngest", "Paris", "Singapore" }, ingests);
			Assert.Equal("Speedrun night", channel.StreamChannel);
			// The chosen video's id goes into the channel's RTMP config and its link, and the
			// chosen ingest sets the preferred address.
			Assert.Equal("x2game", channel.GetRtmpConfig("videoId"));
			Assert.EndsWith("/dailymotion/video/x2game", channel.Link);
			Assert.Equal($"rtmp://127.0.0.1:{Dm.Ingest2.Port}/publish-dm", channel.PreferredRtmpUrl);
		}

		[Fact]
		public void GoingLiveStreamsToTheVideosPublishAddressAndShowsItsLink()
		{
			var live = f.Session.GoLive(AddChannel());
			try
			{
				var video = Video("x1news");
				// The default channel uses Paris, served on the shared ingest port, and streams
				// under the video's key.
				Assert.Equal($"rtmp://127.0.0.1:{HostFixture.Services.Ingest.Port}/publish-dm", live.Args.RtmpUrl);
				Assert.Equal(video.Key, live.Args.StreamName);
				Assert.Equal(HostFixture.Services.BaseUrl + "/dailymotion/video/x1news", live.Args.ShareLink);
				Assert.True(Live(video));
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void TheAutomaticIngestIsChosenByPingTest()
		{
			var live = f.Session.GoLive(AddChannel(ingest: "lblAutoIngest"));
			try
			{
				// Either ingest may win the ping test, so the test accepts both and checks that
				// the address matches the winner.
				var ports = new Dictionary<string, int> { { "Paris", HostFixture.Services.Ingest.Port }, { "Singapore", Dm.Ingest2.Port } };
				Assert.Contains(live.Args.AutoIngestName, ports.Keys);
				Assert.Equal($"rtmp://127.0.0.1:{ports[live.Args.AutoIngestName]}/publish-dm", live.Args.RtmpUrl);
				Assert.True(Live(Video("x1news")));
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void AVideogamesVideoAsksForTheGameAndSavesItOnTheVideo()
		{
			var channel = AddChannel("Speedrun night", "lblAutoIngest");
			// Registered before GoLive so the SetGame picker is answered as soon as it opens:
			// search, take the first match, confirm.
			HostFixture.WhenShown("SetGame", picker =>
			{
				HostFixture.Find<TextBox>(picker, "txtSearch").Text = "minec";
				HostFixture.Find<ListBox>(picker, "lstGames").SelectedIndex = 0;
				HostFixture.Click(picker, "btnOK");
			});
			var live = f.Session.GoLive(channel);
			f.Session.Stop(live);
			// The picked game's id is stored on the service's video.
			Assert.Equal("g101", Video("x2game").gamename);
		}

		[Fact]
		public void TheBandwidthTestStreamsIntoItsOwnVideoAndDeletesIt()
		{
			var channel = AddChannel(beforeOk: props => HostFixture.Click(props, "btnBwTest")).Channel;

			var line = f.Host.Log.Single(l => l.StartsWith("bandwidth test: "));
			// The text between key= and the following ? is the temporary video's id.
			var id = line.Split(new[] { "key=" }, StringSplitOptions.None)[1].Split('?')[0];
			Assert.StartsWith("x9new", id);
			// The temporary video is gone afterwards, and the channel keeps its chosen video with
			// no bandwidth-test id left.
			Assert.DoesNotContain(Dm.Videos, v => v.id == id);
			Assert.Equal("", channel.GetRtmpConfig("bwtVideoId") ?? "");
			Assert.Equal("x1news", channel.GetRtmpConfig("videoId"));
		}

		[Fact]
		public void AnAdBreakIsRefusedWithoutALicence()
		{
			var live = f.Session.GoLive(AddChannel());
			try
			{
				// ShowAds reports the request as handled, yet the status shows the refusal and the
				// video gets no ad-break end time.
				Assert.True(f.Session.ShowAds(live));
				Assert.Equal("Ad failed: No XSplit license", ((BriviRa.StreamingSdk.StreamMonitor)live.Monitor).Properties["PropAdsStatus"]);
				Assert.Null(Video("x1news").live_ad_break_end_time);
			}
			finally { f.Session.Stop(live); }
		}

		[Fact]
		public void TheDeleteVideosFormDeletesTheSelectedVideos()
		{
			Dm.Videos.Add(new DailymotionService.Video { id = "x5old", owner = DailymotionService.UserName, title = "Old stream" });
			Dm.Videos.Add(new DailymotionService.Video { id = "x6old", owner = DailymotionService.UserName, title = "Older stream" });
			List<string> after = null;
			f.Session.PropsShown = props =>
			{
				HostFixture.Click(props, "btnAuthorize");
				HostFixture.WhenShown("DeleteVideos", dialog =>
				{
					var list = HostFixture.Find<ListBox>(dialog, "videos");
					var keys = list.Items.Cast<KeyValuePair<string, string>>().Select(kv => kv.Key).ToList();
					list.ClearSelected();
					list.SetSelected(keys.IndexOf("Old stream"), true);
					list.SetSelected(keys.IndexOf("Older stream"), true);
					HostFixture.Click(dialog, "btnDeleteSelected");
					var done = DateTime.Now.AddSeconds(10);
					// the services stand-in deletes on its own threads, under its lock
					bool OldLeft() { lock (HostFixture.Services) return Dm.Videos.Any(v => v.id.EndsWith("old")); }
					// Pumps messages until the old videos are gone and the delete button is
					// visible again, giving up after ten seconds.
					while (DateTime.Now < done && (OldLeft() || !HostFixture.Find<Button>(dialog, "btnDeleteSelected").Visible))
						Application.DoEvents();
					dialog.Close();
				});
				HostFixture.Click(props, "btnDeleteVideos");
				// Reread after the dialog closes, so the combo must list only the remaining
				// videos.
				after = Keys(HostFixture.Find<ComboBox>(props, "cboStreamChannel"));
				props.Close();
			};
			f.Session.AddChannel(PropsType);

			Assert.DoesNotContain(Dm.Videos, v => v.id.EndsWith("old"));
			Assert.Equal(new[] { "Morning news", "Speedrun night" }, after);
		}

		[Fact]
		public void GoingLiveOnADeletedVideoGivesTheServicesMessage()
		{
			var video = new DailymotionService.Video { id = "x7gone", owner = DailymotionService.UserName, title = "Gone soon" };
			Dm.Videos.Add(video);
			var channel = AddChannel("Gone soon");
			// Removing the video after the channel is saved makes GoLive fail with the service's
			// not-found error.
			Dm.Videos.Remove(video);

			Assert.Null(f.Session.GoLive(channel));
			Assert.Contains("The Dailymotion server returned an error: The specified resource could not be found.", HostFixture.Messages());
		}

		public void Dispose() => f.Dispose();
	}
}
