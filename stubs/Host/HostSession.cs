// Stand-in for the host application's channel handling: add and edit a channel through the
// add-in's properties form, go live on it (the start sequence, then an ingest connection that
// carries the stream key), watch its monitor, run ad breaks and stop.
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

		public HostSession(AddinHost host)
		{
			Host = host;
		}

		/// <summary>The add-in's properties form, as the host creates it.</summary>
		public ChannelProps CreateForm(Type formType, Channel channel, bool adding)
		{
			var args = new ChannelPropsArgs { AddinHost = Host, Channel = channel, ShowWizardOnLoad = adding };
			return (ChannelProps)Activator.CreateInstance(formType, args);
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
		/// Goes live: CheckRtmp, the ingest choice by ping when the add-in asks for it, GetRtmp; then connects to the
		/// ingest and sends the stream key, and starts the add-in's monitor. The start works on a copy of the channel,
		/// which the host keeps when the add-in says it changed for good (SaveChannelChanges). Null when the start
		/// failed (the reason is logged and shown).
		/// </summary>
		public LiveStream GoLive(HostChannel entry, bool suppressPrestreamDialog = false)
		{
			var channel = entry.Channel.Clone();
			var props = CreateForm(entry.FormType, channel, false);
			var args = new StartStreamArgs { Channel = channel, ParentProps = props, SuppressPrestreamDialog = suppressPrestreamDialog };
			var auth = props.OAuth;
			string failure = null;
			if (!auth.CheckRtmp(args))
				failure = "The channel has no stream address yet; edit it first.";
			else
			{
				if (auth.IsAutoSelectLocation(args) || IsOnAutoServer(auth, channel))
					ChooseIngest(auth, args);
				if (!auth.GetRtmp(args) || args.Cancel || args.Exception != null)
					failure = args.Exception?.Message ?? (args.Cancel ? "Cancelled." : "The add-in gave no stream address.");
			}
			if (failure != null)
			{
				Host.WriteLog("go live failed: " + failure);
				if (args.Exception != null)
					QuameLix.ControlLibrary.frmMessageBox.Show(Host.MainForm, failure, channel.DisplayName ?? channel.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
				props.Dispose();
				return null;
			}
			if (args.SaveChannelChanges)
				entry.Channel = channel;
			var live = new LiveStream { Channel = entry, Args = args, Props = props };
			// The channel's preferred address, else the automatic choice, else the add-in's address.
			live.Url = new[] { channel.PreferredRtmpUrl, args.AutoIngestUrl }.FirstOrDefault(IsAddress) ?? args.RtmpUrl;
			live.Ingest = ConnectIngest(live.Url, args.StreamName);
			Host.IsStreaming = true;
			Host.WriteLog($"live: url={live.Url} key={args.StreamName} link={args.ShareLink}");
			live.Monitor = props.CreateStreamMonitor(channel.StreamChannel ?? channel.Username ?? channel.Name);
			live.Monitor?.Start();
			return live;
		}

		/// <summary>Runs the add-in's ingest choice by ping and waits for its callback.</summary>
		void ChooseIngest(OAuth auth, StartStreamArgs args)
		{
			var done = false;
			auth.GetBestLocationAsync(a => done = true, args);
			var watch = Stopwatch.StartNew();
			while (!done && watch.ElapsedMilliseconds < 60000)
				Application.DoEvents();
			Host.WriteLog($"ingest chosen: {args.AutoIngestName} {args.AutoIngestUrl}");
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

		/// <summary>
		/// Runs an ad break on the live stream, as the host's ad button does; the add-in answers whether it started and
		/// tells the monitor the ad's status.
		/// </summary>
		public bool RunAds(LiveStream live, ushort length)
		{
			var started = live.Props.OAuth.ShowAds(live.Args.Channel, length, live.Monitor);
			object status = null;
			if (live.Monitor is BriviRa.StreamingSdk.StreamMonitor monitor)
				lock (monitor.Properties) monitor.Properties.TryGetValue("PropAdsStatus", out status);
			Host.WriteLog($"ad break of {length} s: {(started ? "started" : "not started")} {status}");
			return started;
		}

		/// <summary>The media engine's part: a TCP connection to the ingest's host and port that carries the stream key.</summary>
		static TcpClient ConnectIngest(string rtmpUrl, string streamKey)
		{
			var uri = new Uri(rtmpUrl);
			var client = new TcpClient(uri.Host, uri.Port > 0 ? uri.Port : 1935);
			var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
			writer.WriteLine(streamKey);
			return client;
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
