// Stand-in for the host application's side of the add-in interface (IAddinHost): the functions the
// add-ins call by name, answered plainly, its properties, and profile data kept in a file.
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

		/// <summary>Stage (mixer) frame rate.</summary>
		public string StageFramerate { get; set; } = "30";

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

		public bool IsStreaming { get; set; }

		public bool MainMenuEnabled { get; private set; } = true;

		/// <summary>What the host showed or was told: notices, log lines, function calls it does not know.</summary>
		public event Action<string> Logged;

		public readonly List<string> Log = new List<string>();

		public void WriteLog(string line)
		{
			lock (Log) Log.Add(line);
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
				case "enable-mainmenu":
				case "disable-mainmenu":
					MainMenuEnabled = name == "enable-mainmenu";
					return null;
				case "showgrowlnotice":
					WriteLog("notice: " + string.Join(" | ", args));
					return null;
				case "log2":
					WriteLog("log: " + string.Join(" ", args));
					return null;
				case "getframerate":
					return StageFramerate;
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

		public string GetProperty(string name)
		{
			switch (name)
			{
				case "resolution": return StageResolution;
				case "isstreaming": return IsStreaming.ToString();
				case "broadcaster:mixeradapter": return Gpus.Count > 0 ? Gpus[0].AdapterLuid.ToString() : null;
				case "broadcaster:viewoutputscount": return "1";
				default: return null;
			}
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
