/*
 * Checks how PingThread chooses an ingest. FindBestLocation works over a ping table whose rows
 * hold name, last, average, loss and URL, and it sets the static best fields. GetBestLocation
 * pings every ingest for AutoIngestTime and calls back with the winner written to StartStreamArgs.
 * The static fields are shared, so a search's result can be read only after that search.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BriviRa.Quamelix.AddinFramework;
using Xunit;

namespace Tests
{
	public class PingTests
	{
		/// <summary>
		/// What a cell shows before any reading, with the color after the $.
		/// </summary>
		const string Waiting = "-- -- --$gray";

		// A ping table row: name, last, average, loss, URL.
		static string[] Row(string name, string avg, string url) => new[] { name, Waiting, avg, Waiting, url };

		/// <summary>
		/// The short timeout and interval keep the ping loop fast; time is how long GetBestLocation
		/// pings before it chooses.
		/// </summary>
		static StartStreamArgs Args(Dictionary<string, string> ingests, long time) => new StartStreamArgs {
			Ingests = ingests, AutoIngestTime = time, PingTimeout = 500, PingInterval = 50, PingMaxSamples = 20
		};

		[Fact]
		public void FindBestLocationPicksTheLowestReadingUnder200ms()
		{
			// The waiting row and the short row are skipped. Near beats Slow with 30ms against
			// 150ms, and it keeps its place against Tie, which has the same reading but comes
			// later.
			PingThread.FindBestLocation(new[] {
				Row("Waiting", Waiting, "rtmp://w.example/app"),
				Row("Slow", "150ms$yellow", "rtmp://s.example/app"),
				Row("Near", "30ms$green", "rtmp://n.example/app"),
				new[] { "Short" },
				Row("Tie", "30ms$green", "rtmp://t.example/app") });
			Assert.Equal("Near", PingThread.BestLocationName);
			Assert.Equal("rtmp://n.example/app", PingThread.BestLocationUrl);
		}

		[Fact]
		public void WithoutReadingsUnder200msTheLowestReadableOneUnder1sWins()
		{
			// No reading is under 200ms, so the lowest readable one under 1s wins: 450ms over
			// 900ms, while timeout is not a reading.
			PingThread.FindBestLocation(new[] {
				Row("Lost", "timeout$red", "rtmp://l.example/app"),
				Row("Farther", "900ms$red", "rtmp://g.example/app"),
				Row("Far", "450ms$red", "rtmp://f.example/app") });
			Assert.Equal("Far", PingThread.BestLocationName);
			Assert.Equal("rtmp://f.example/app", PingThread.BestLocationUrl);

			// 1500ms is over 1s and Waiting has no reading, so both best fields are cleared to
			// null.
			PingThread.FindBestLocation(new[] { Row("Waiting", Waiting, "rtmp://w.example/app"), Row("Gone", "1500ms$red", "rtmp://x.example/app") });
			Assert.Null(PingThread.BestLocationName);
			Assert.Null(PingThread.BestLocationUrl);
		}

		[Fact]
		public void GetBestLocationPingsTheIngestsAndCallsBackWithTheOneThatAnswers()
		{
			// Port 0 gives a free loopback port that accepts TCP, so the ping to Local gets an
			// answer.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try {
				var url = $"rtmp://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/app";
				// The first ingest's host cannot be looked up, so it is never pinged.
				var args = Args(new Dictionary<string, string> { { "Unresolved", "not a url" }, { "Local", url } }, 1500);
				var done = new ManualResetEventSlim();
				int calls = 0, ticks = 0;
				var watch = Stopwatch.StartNew();
				PingThread.GetBestLocation(new PingThread.GetBestLocationArgs {
					StreamArgs = args, Callback = g => { calls++; done.Set(); }, ElapsedCallback = g => ticks++
				});

				Assert.True(done.Wait(10000));
				// The callback comes only after the full AutoIngestTime of 1500ms.
				Assert.True(watch.ElapsedMilliseconds >= 1500);
				Assert.Equal("Local", args.AutoIngestName);
				Assert.Equal(url, args.AutoIngestUrl);
				// The unresolved row keeps the waiting text, while Local's average reads like 12ms
				// followed by $ and a color.
				Assert.Equal(Waiting, args.PingTable[0][2]);
				Assert.Matches(@"^\d+ms\$", args.PingTable[1][2]);
				// Waiting longer shows the callback does not repeat, while ElapsedCallback ran
				// during the search.
				Thread.Sleep(400);
				Assert.Equal(1, calls);
				Assert.True(ticks > 0);
			}
			finally {
				listener.Stop();
			}
		}

		[Fact]
		public void WhenNoIngestAnswersTheDefaultIngestIsChosenNotAnEarlierSearchsBest()
		{
			// An earlier search found a best location.
			PingThread.FindBestLocation(new[] { Row("Earlier", "20ms$green", "rtmp://earlier.example/app") });

			// Neither ingest resolves, so nothing answers within 300ms and DefaultIngestIndex 1
			// picks B instead of Earlier.
			var args = Args(new Dictionary<string, string> { { "A", "not a url" }, { "B", "no url either" } }, 300);
			var done = new ManualResetEventSlim();
			PingThread.GetBestLocation(new PingThread.GetBestLocationArgs {
				StreamArgs = args, DefaultIngestIndex = 1, Callback = g => done.Set()
			});

			Assert.True(done.Wait(10000));
			Assert.Equal("B", args.AutoIngestName);
			Assert.Equal("no url either", args.AutoIngestUrl);
		}

		[Fact]
		public void ASingleIngestIsChosenAtOnceWithoutPinging()
		{
			// Port 1 would not answer, yet a single ingest is chosen at once. The callback runs
			// before GetBestLocation returns, with the same args and no ping table.
			var args = Args(new Dictionary<string, string> { { "Only", "rtmp://127.0.0.1:1/app" } }, 1500);
			StartStreamArgs got = null;
			PingThread.GetBestLocation(new PingThread.GetBestLocationArgs { StreamArgs = args, Callback = g => got = g.StreamArgs });
			Assert.Same(args, got);
			Assert.Equal("Only", args.AutoIngestName);
			Assert.Equal("rtmp://127.0.0.1:1/app", args.AutoIngestUrl);
			Assert.Null(args.PingTable);
		}
	}
}
