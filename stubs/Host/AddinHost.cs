// Stand-in for the host application's side of the add-in interface (IAddinHost): the functions the
// add-ins call by name, answered plainly, its properties, and profile data kept in a file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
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
				case "testbandwidth":
					return BandwidthTest?.Invoke((ChannelProps)args[0]);
				default:
					WriteLog("host function not available: " + name);
					return null;
			}
		}

		/// <summary>The host's bandwidth test of a properties form's channel (the session runs it): kbit/s, or null when it failed.</summary>
		public Func<ChannelProps, object> BandwidthTest;

		/// <summary>The host stand-in holds no licence.</summary>
		public bool HasLicense() => false;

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
				default: return null;
			}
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
