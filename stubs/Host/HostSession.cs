// Stand-in for the host application's channel handling: add and edit a channel through the
// add-in's properties form, go live on it (the start sequence, then an ingest connection that
// carries the stream key), watch its monitor, run an ad break and stop; the bandwidth test a
// properties form asks for; the token report and stream-info exchange with the add-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;

namespace Host
{
	/// <summary>A channel the host keeps, with the add-in form type it belongs to.</summary>
	public class HostChannel
	{
		public Type FormType;
		public Channel Channel;
		public override string ToString() => $"{Channel.Name} ({Channel.ServiceName})";
	}

	/// <summary>A stream the host started.</summary>
	public class LiveStream
	{
		public HostChannel Channel;
		public StartStreamArgs Args;
		public ChannelProps Props;
		public IStreamStat Monitor;
		/// <summary>The ingest address the stream went to.</summary>
		public string Url;
		internal TcpClient Ingest;
	}

	public class HostSession
	{
		public readonly AddinHost Host;
		public readonly List<HostChannel> Channels = new List<HostChannel>();

		/// <summary>Runs when a properties form has been shown (a scripted run or a test drives it here).</summary>
		public Action<ChannelProps> PropsShown;

		static HostSession()
		{
			// An add-in's error in a window of the host is reported, as the host does, rather than ending the program.
			Application.ThreadException += (s, e) => Console.Error.WriteLine("error: " + e.Exception);
		}

		public HostSession(AddinHost host)
		{
			Host = host;
			host.BandwidthTest = TestBandwidth;
		}

		/// <summary>The add-in's properties form, as the host creates it.</summary>
		public ChannelProps CreateForm(Type formType, Channel channel, bool adding)
		{
			var args = new ChannelPropsArgs { AddinHost = Host, Channel = channel, ShowWizardOnLoad = adding };
			if (formType.GetConstructor(new[] { typeof(ChannelPropsArgs) }) != null)
				return (ChannelProps)Activator.CreateInstance(formType, args);
			// A form made without arguments is handed the host and the channel afterwards, and so is its auth.
			var form = (ChannelProps)Activator.CreateInstance(formType);
			form.Host = Host;
			form.Channel = channel;
			if (form.OAuth is BriviRa.StreamingSdk.StreamAuth auth && auth.Channel == null)
				auth.Channel = channel;
			return form;
		}

		/// <summary>Opens the add-in's form for a new channel; the channel is kept when the form closes with OK.</summary>
		public HostChannel AddChannel(Type formType)
		{
			var channel = ShowForm(formType, null, true);
			if (channel == null)
				return null;
			var entry = new HostChannel { FormType = formType, Channel = channel };
			Channels.Add(entry);
			Host.WriteLog("channel added: " + entry);
			return entry;
		}

		public bool EditChannel(HostChannel entry)
		{
			var channel = ShowForm(entry.FormType, entry.Channel.Clone(), false);
			if (channel == null)
				return false;
			entry.Channel = channel;
			Host.WriteLog("channel saved: " + entry);
			return true;
		}

		Channel ShowForm(Type formType, Channel channel, bool adding)
		{
			using (var form = CreateForm(formType, channel, adding))
			{
				form.Shown += (s, e) => form.BeginInvoke((Action)(() => PropsShown?.Invoke(form)));
				return form.ShowDialog(Host.MainForm) == DialogResult.OK ? form.Channel : null;
			}
		}

		/// <summary>
		/// Goes live: the start sequence (see Start); then connects to the ingest and sends the stream key, and starts
		/// the add-in's monitor. The start works on a copy of the channel, which the host keeps when the add-in says it
		/// changed for good (SaveChannelChanges). Null when the start failed (the reason is logged and shown).
		/// </summary>
		public LiveStream GoLive(HostChannel entry, bool suppressPrestreamDialog = false)
		{
			var channel = entry.Channel.Clone();
			var props = CreateForm(entry.FormType, channel, false);
			var args = new StartStreamArgs { Channel = channel, ParentProps = props, SuppressPrestreamDialog = suppressPrestreamDialog };
			var auth = props.OAuth;
			// the host's token report: the account the channel streams as (this also loads the add-in's saved sign-in)
			if (auth.GetTokenDetails() is BriviRa.Quamelix.AddinFramework.Classes.SocialInfo account)
				Host.WriteLog("account: " + account.id);
			IStreamStat monitor = null;
			var failure = Start(auth, ref args, () => monitor = props.CreateStreamMonitor(channel.StreamChannel ?? channel.Username ?? channel.Name));
			if (failure != null)
			{
				Host.WriteLog("go live failed: " + failure);
				if (args.Exception != null && !(args.Exception is HandledException))
					QuameLix.ControlLibrary.frmMessageBox.Show(Host.MainForm, failure, channel.DisplayName ?? channel.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
				props.Dispose();
				return null;
			}
			if (args.SaveChannelChanges)
				entry.Channel = channel;
			if (string.IsNullOrEmpty(args.ShareLink))
				args.ShareLink = channel.Link;
			var live = new LiveStream { Channel = entry, Args = args, Props = props };
			live.Url = StreamAddress(args);
			live.Ingest = ConnectIngest(live.Url, args.StreamName);
			Host.IsStreaming = true;
			Host.WriteLog($"live: url={live.Url} key={args.StreamName} link={args.ShareLink}");
			live.Monitor = monitor;
			live.Monitor?.Start();
			return live;
		}

		/// <summary>
		/// The start sequence: CheckRtmp; <paramref name="afterCheck"/>, which makes the add-in's monitor (GetRtmp hands
		/// it what it learns, and the ingest choice may use it); the ingest choice by ping first when the channel is on the
		/// add-in's "Auto" server entry and the add-in does not ask for the choice itself (its start then takes the chosen
		/// server); GetRtmp; then the ingest choice when the add-in asks for it: the arguments the choice answers with
		/// replace the start's, and the ingest chosen by ping is the address streamed to. The reason when it failed, else
		/// null.
		/// </summary>
		string Start(OAuth auth, ref StartStreamArgs args, Action afterCheck = null)
		{
			if (!auth.CheckRtmp(args))
				return "The channel has no stream address yet; edit it first.";
			afterCheck?.Invoke();
			var onAutoServer = !auth.IsAutoSelectLocation(args) && IsOnAutoServer(auth, args.Channel);
			if (onAutoServer && (args = ChooseIngest(auth, args) ?? new StartStreamArgs { Cancel = true }).Cancel)
				return "No ingest server was chosen.";
			if (!auth.GetRtmp(args) || args.Cancel || args.Exception != null)
				return args.Exception?.Message ?? (args.Cancel ? "Cancelled." : "The add-in gave no stream address.");
			if (!onAutoServer && auth.IsAutoSelectLocation(args))
			{
				args = ChooseIngest(auth, args) ?? new StartStreamArgs { Cancel = true };
				if (args.Cancel || args.Exception != null)
					return args.Exception?.Message ?? "No ingest server was chosen.";
				if (!string.IsNullOrEmpty(args.AutoIngestUrl))
					args.RtmpUrl = args.AutoIngestUrl;
			}
			return StreamAddress(args) != null ? null : "The add-in gave no stream address.";
		}

		/// <summary>The address streamed to: the channel's preferred one, else the ingest chosen by ping, else the add-in's.</summary>
		static string StreamAddress(StartStreamArgs args) => new[] { args.Channel?.PreferredRtmpUrl, args.AutoIngestUrl, args.RtmpUrl }.FirstOrDefault(IsAddress);

		/// <summary>
		/// The bandwidth test of a properties form's channel (or of the given copy): the start sequence as a test, then
		/// the host's measuring on the address it gives. The rate in kbit/s, or null when the start failed.
		/// </summary>
		double? TestBandwidth(ChannelProps props, Channel channel)
		{
			var args = new StartStreamArgs { Channel = channel ?? props.Channel, ParentProps = props, xsplitbwtest = true, SuppressPrestreamDialog = true };
			var failure = Start(props.OAuth, ref args);
			if (failure == null)
			{
				var tested = args.Channel.Clone();
				tested.RtmpUrl = StreamAddress(args);
				tested.StreamName = args.StreamName;
				return Host.StartBWTest(tested, 200, 5000, 250, 1000, null, null).AvgSendKilobitsPerSecond;
			}
			Host.WriteLog("bandwidth test failed: " + failure);
			return null;
		}

		/// <summary>
		/// Runs the channel's ad break step through the add-in (as its hotkey would), where the channel offers ads; false
		/// when it does not. The monitor's ad status tells how the step went.
		/// </summary>
		public bool ShowAds(LiveStream live)
		{
			if (!live.Props.SupportsAds)
				return false;
			ushort length = 30;
			var started = live.Props.OAuth.ShowAds(live.Channel.Channel, ref length, live.Monitor);
			object status = null;
			if (live.Monitor is BriviRa.StreamingSdk.StreamMonitor monitor)
				lock (monitor.Properties) monitor.Properties.TryGetValue("PropAdsStatus", out status);
			Host.WriteLog($"ads: {(started ? length + " s" : "not started")} {status}");
			return true;
		}

		/// <summary>Runs the add-in's ingest choice and waits for its callback; the arguments it answers with (null: cancelled).</summary>
		StartStreamArgs ChooseIngest(OAuth auth, StartStreamArgs args)
		{
			var done = false;
			StartStreamArgs chosen = null;
			auth.GetBestLocationAsync(a => { chosen = a; done = true; }, args);
			var watch = Stopwatch.StartNew();
			while (!done && watch.ElapsedMilliseconds < 60000)
				Application.DoEvents();
			Host.WriteLog($"ingest chosen: {chosen?.AutoIngestName} {chosen?.AutoIngestUrl}");
			return chosen;
		}

		/// <summary>
		/// Whether the channel is on the automatic server choice: its preferred address is the value of one of the
		/// add-in's listed servers that is no address (an "Auto" entry), and some listed server is an address.
		/// </summary>
		static bool IsOnAutoServer(OAuth auth, Channel channel)
		{
			var targets = auth.GetRtmpTargets();
			return targets.Values.Any(IsAddress) && targets.Values.Any(v => !IsAddress(v) && (v ?? "") == (channel.PreferredRtmpUrl ?? ""));
		}

		static bool IsAddress(string url) => Uri.TryCreate(url, UriKind.Absolute, out _);

		/// The media engine's part: a TCP connection to the ingest's host and port that carries the stream key (for an
		/// SRT address without one, its streamid: the key itself, or "#!::u=KEY" as YouTube writes it, after '#').
		/// </summary>
		static TcpClient ConnectIngest(string rtmpUrl, string streamKey)
		{
			var uri = new Uri(rtmpUrl);
			if (string.IsNullOrEmpty(streamKey))
				streamKey = System.Text.RegularExpressions.Regex.Match(rtmpUrl, "[?&]streamid=(?:#!::u=)?([^&]*)").Groups[1].Value;
			var client = new TcpClient(uri.Host, uri.Port > 0 ? uri.Port : 1935);
			var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
			writer.WriteLine(streamKey);
			return client;
		}

		/// <summary>The host's token report of a channel (its account's token) and the stream info the add-in reports for it.</summary>
		public void ReportToken(HostChannel entry)
		{
			using (var props = CreateForm(entry.FormType, entry.Channel, false))
			{
				var account = props.OAuth.GetTokenDetails();
				Host.WriteLog($"token: id={account?.id} token={account?.token}");
				Host.WriteLog("stream info: " + props.OAuth.GetPrestreamParams());
			}
		}

		public void Stop(LiveStream live)
		{
			var auth = live.Props.OAuth;
			auth.OnBeforeStreamStop(live.Args);
			live.Monitor?.Stop();
			live.Ingest?.Close();
			Host.IsStreaming = false;
			auth.OnAfterStreamStop(live.Args);
			live.Props.Dispose();
			Host.WriteLog("stopped: " + live.Channel);
		}
	}
}
