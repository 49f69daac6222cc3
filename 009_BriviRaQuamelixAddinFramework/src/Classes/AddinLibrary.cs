using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BriviRa.Quamelix.AddinFramework.Classes
{
	/// <summary>One add-in assembly as the host lists it: its file name, version and menu name.</summary>
	public class AddinLibrary
	{
		public AddinLibrary(Assembly assembly)
		{
			Name = Path.GetFileName(assembly.Location);
			Version = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion ?? assembly.GetName().Version.ToString();
			// The menu name is the static MenuName of the add-in's properties form.
			var menuName = assembly.GetTypes()
				.Where(t => typeof(ChannelProps).IsAssignableFrom(t))
				.Select(t => t.GetField("MenuName", BindingFlags.Public | BindingFlags.Static))
				.FirstOrDefault(f => f != null);
			DescriptiveName = menuName?.GetValue(null) as string ?? Name;
		}

		/// <summary>File name of the assembly.</summary>
		public string Name { get; set; }

		public string Version { get; set; }

		/// <summary>The add-in's menu name.</summary>
		public string DescriptiveName { get; set; }

		public string ServiceName { get; set; }
	}
}
