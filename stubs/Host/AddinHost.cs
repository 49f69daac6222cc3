// Stand-in for the host application's side of the add-in interface (IAddinHost): the functions the
// add-ins call by name, answered plainly, its properties, profile data kept in a file, and its
// bandwidth and CPU tests.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BriviRa.Quamelix.AddinFramework;
using Newtonsoft.Json;

namespace Host
{
	public class AddinHost : IAddinHost
	{
		readonly string profileFile;

		public AddinHost(string profileFile)
		{
			this.profileFile = profileFile;
		}

		/// <summary>The host's main window (owner of the add-ins' dialogs).</summary>
		public Form MainForm { get; set; }

		/// <summary>Stage (mixer) resolution, "width,height".</summary>
		public string StageResolution { get; set; } = "1920,1080";

		DateTime? streamStart;

		public bool IsStreaming
		{
			get => streamStart.HasValue;
			set => streamStart = value ? DateTime.UtcNow : (DateTime?)null;
		}

		/// <summary>Whether the stream is paused (an ad break pauses it).</summary>
		public bool StreamPaused { get; private set; }

		/// <summary>Stage frame rate.</summary>
		public decimal Framerate { get; set; } = 30;

		/// <summary>The file the next file dialog picks (a scripted run or a test); unset: the dialog is shown.</summary>
		public string FileToPick { get; set; }

		/// <summary>No performance assessment here: every output format counts as capable.</summary>
		public WinSPR GetWeiScore() => new WinSPR();

		/// <summary>The output resolutions the user chose in the host's settings.</summary>
		public ResolutionList SelectedResolutions { get; } = new ResolutionList { new Resolution { Width = 1280, Height = 720 }, new Resolution { Width = 1920, Height = 1080 } };

		/// <summary>Free and total memory in bytes, "free,total".</summary>
		public string MemoryStats { get; set; } = "8589934592,17179869184";

		/// <summary>The graphics adapters of this machine; the first one composes the stage.</summary>
		public List<QuameLix.CommonUtils.GPU.GraphicsAdapterEnumItem> Gpus { get; set; } = new List<QuameLix.CommonUtils.GPU.GraphicsAdapterEnumItem>
		{
			new QuameLix.CommonUtils.GPU.GraphicsAdapterEnumItem
			{
				Description = "Display adapter", DriverVersion = "1.0", DevicePath = @"\\?\PCI#VEN_10DE&DEV_2484", AdapterLuid = 0x12345,
				VendorId = 0x10DE, DeviceId = 0x2484, DedicatedVideoMemory = 8589934592, SharedSystemMemory = 8589934592,
			},
		};

		public bool MainMenuEnabled { get; private set; } = true;

		/// <summary>What the host showed or was told: notices, log lines, function calls it does not know.</summary>
		public event Action<string> Logged;

		readonly List<string> log = new List<string>();

		/// <summary>A copy of the lines written so far (monitor and timer threads write while others read).</summary>
		public List<string> Log { get { lock (log) return new List<string>(log); } }

		public void WriteLog(string line)
		{
			lock (log) log.Add(line);
			Console.WriteLine(line);
			Logged?.Invoke(line);
		}

		public object CallFunction2(string name, params object[] args)
		{
			switch (name)
			{
				case "getmainform":
					return MainForm;
				case "getmainformrect":
				case "GetMixerRect":
					return MainForm?.Bounds ?? Rectangle.Empty;
				case "getlanguage":
					return "";
				case "getresolution":
					return StageResolution;
				case "setresolution":
					StageResolution = Convert.ToString(args[0]);
					WriteLog("stage resolution: " + StageResolution);
					return null;
				case "setframerate":
					Framerate = Convert.ToDecimal(args[0]);
					WriteLog("stage frame rate: " + Framerate);
					return null;
				case "getfile":
					if (FileToPick != null)
						return FileToPick;
					using (var dialog = new OpenFileDialog { Filter = Convert.ToString(args[0]), InitialDirectory = Convert.ToString(args[1]), Title = Convert.ToString(args[2]), Multiselect = Convert.ToBoolean(args[3]) })
						return dialog.ShowDialog(args[4] as IWin32Window) == DialogResult.OK ? dialog.FileName : null;
				case "showwarningifcaptionmanagerisinactive":
					WriteLog("notice: captions are on; start the caption manager");
					return null;
				case "enable-mainmenu":
				case "disable-mainmenu":
					MainMenuEnabled = name == "enable-mainmenu";
					return null;
				case "showgrowlnotice":
					WriteLog("notice: " + string.Join(" | ", args));
					return null;
				case "togglepausestream":
					StreamPaused = !StreamPaused;
					WriteLog((StreamPaused ? "stream paused: " : "stream resumed: ") + args[0]);
					return StreamPaused;
				case "getgamexml":
				case "getchannelhotkey":
					// no game detected, no hotkey assigned
					return null;
				case "log2":
					WriteLog("log: " + string.Join(" ", args));
					return null;
				case "testbandwidth":
					return BandwidthTest?.Invoke((ChannelProps)args[0], args.Length > 1 ? args[1] as Channel : null);
				case "getframerate":
					return Framerate.ToString(System.Globalization.CultureInfo.InvariantCulture);
				case "getmemstats":
					return MemoryStats;
				case "getcpuinfo":
					return Tuple.Create("Processor", Environment.ProcessorCount, Environment.ProcessorCount, 0m);
				case "getgpulist":
					return Gpus;
				case "getluidfromcodec":
					return "0";
				case "getproperty":
					return GetProperty(Convert.ToString(args[0]));
				default:
					WriteLog("host function not available: " + name);
					return null;
			}
		}

		/// <summary>
		/// The host's bandwidth test of a properties form's channel (or of the given copy of it), run through the add-in's
		/// start sequence as a test (the session runs it): kbit/s, or null when it failed.
		/// </summary>
		public Func<ChannelProps, Channel, double?> BandwidthTest;

		/// <summary>The bandwidth test runs on the service's ingest (the add-in's own test path).</summary>
		public bool UseNewBWTest() => false;
		/// <summary>The host's localization folder: "Localization" beside the host.</summary>
		public string LocalizationPath => Path.Combine(Path.GetDirectoryName(typeof(AddinHost).Assembly.Location), "Localization");

		public string GetProperty(string name)
		{
			switch (name)
			{
				case "resolution": return StageResolution;
				case "isstreaming": return IsStreaming.ToString();
				case "framerate": return Framerate.ToString(System.Globalization.CultureInfo.InvariantCulture);
				case "broadcaster:mixeradapter": return Gpus.Count > 0 ? Gpus[0].AdapterLuid.ToString() : null;
				case "broadcaster:viewoutputscount": return "1";
				default:
					// the stream's time so far, in 100 ns units
					return name.StartsWith("broadcaster:streamtime:") && streamStart.HasValue ? (DateTime.UtcNow - streamStart.Value).Ticks.ToString() : null;
			}
		}

		/// <summary>
		/// The host's bandwidth test: streams test data to the channel's ingest (host and port of its RTMP URL, the stream
		/// key first, as the media engine's connection does) and measures the upload rate.
		/// </summary>
		public BWTestResult StartBWTest(Channel channel, int connPollMs, int connTimeoutMs, int pollMs, int durationMs, Action<BWTestConnectionEventArgs> onConnection, Action<BWTestPollEventArgs> onPoll)
		{
			var result = PerformanceTests.Bandwidth(channel, connPollMs, connTimeoutMs, pollMs, durationMs, onConnection, onPoll);
			WriteLog($"bandwidth test: key={channel.StreamName} {result.AvgSendKilobitsPerSecond:0} kbit/s to {channel.RtmpUrl}");
			return result;
		}

		public CpuTestResult DoCpuTest(int samples, Action<CpuTestSampleEventArgs> onSample)
		{
			var result = PerformanceTests.Cpu(samples, onSample);
			WriteLog($"cpu test: load {result.total:0.#}%, encoding {result.encoding:0.#}%");
			return result;
		}

		/// <summary>No licence is held here: a licence check stays in force.</summary>
		public bool HasLicense()
		{
			WriteLog("licence asked: none held");
			return false;
		}

		/// <summary>NVENC encoders are there when an NVIDIA adapter is.</summary>
		public bool IsHwEncoderAvailable(string encoderName) => encoderName.StartsWith("NVENC") && Gpus.Any(g => g.VendorId == 0x10DE);

		public void ShowGrowlNotification(string text, string title, string kind)
		{
			WriteLog($"notice: {kind}: {title}: {text}");
		}

		public string LoadShareServiceData(string key)
		{
			return LoadProfile().TryGetValue(key, out var data) ? data : null;
		}

		public void StoreShareServiceData(string key, string data)
		{
			lock (this)
			{
				var profile = LoadProfile();
				profile[key] = data;
				File.WriteAllText(profileFile, JsonConvert.SerializeObject(profile, Formatting.Indented));
			}
		}

		Dictionary<string, string> LoadProfile()
		{
			lock (this)
				return (File.Exists(profileFile) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(profileFile)) : null) ?? new Dictionary<string, string>();
		}
	}
}
