// Stand-in for the host application's common utility library (QuameLix.CommonUtils), which is not
// here: JSON, XML attribute helpers, query strings, file names, the system version and registry
// reads done for real; the operating system's management service (WMI) answers that it has no
// information. The graphics adapters are the host's list (GraphicsAdapterEnumItem).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace QuameLix.CommonUtils
{
	public static class Utils
	{
		public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);

		public static string ToJson2<T>(T obj) => JsonConvert.SerializeObject(obj);

		public static string ReplaceInvalidPathFileCharacters(string name, string replacement)
		{
			var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' });
			return invalid.Aggregate(name ?? "", (s, c) => s.Replace(c.ToString(), replacement));
		}

		/// <summary>Appends "key=value" query strings to a URL; encode escapes each value, replace overwrites a key the URL already has.</summary>
		public static string AddQueryStrings(string url, bool encode, bool replace, params string[] queryStrings)
		{
			var qpos = url.IndexOf('?');
			var path = qpos < 0 ? url : url.Substring(0, qpos);
			var pairs = (qpos < 0 ? "" : url.Substring(qpos + 1)).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).ToList();
			foreach (var qs in queryStrings.Where(q => !string.IsNullOrEmpty(q)))
			{
				var eq = qs.IndexOf('=');
				var key = eq < 0 ? qs : qs.Substring(0, eq);
				var value = eq < 0 ? "" : qs.Substring(eq + 1);
				if (replace) pairs.RemoveAll(p => p == key || p.StartsWith(key + "="));
				pairs.Add(key + "=" + (encode ? Uri.EscapeDataString(value) : value));
			}
			return pairs.Count == 0 ? path : path + "?" + string.Join("&", pairs);
		}
	}

	public static class Xml
	{
		public static string GetXmlValueDef(XmlNode node, string attr, string def)
		{
			var a = node?.Attributes?[attr];
			return a == null ? def : a.Value;
		}

		public static string GetXmlValueDef(XElement el, string attr, string def) => el?.Attribute(attr)?.Value ?? def;

		/// <summary>Sets an attribute on a node, creating it when missing; a null value removes it.</summary>
		public static void SetAttribute(XmlDocument doc, XmlNode node, string attr, string val)
		{
			if (node == null) return;
			if (val == null) { node.Attributes?.RemoveNamedItem(attr); return; }
			var a = node.Attributes[attr] ?? node.Attributes.Append(doc.CreateAttribute(attr));
			a.Value = val;
		}

		/// <summary>Sets an attribute on the node at nodePath under the root, creating the path's elements when missing.</summary>
		public static XmlNode SetAttribute(XmlDocument doc, string nodePath, string attr, string val)
		{
			XmlNode node = doc.DocumentElement;
			foreach (var name in (nodePath ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
				node = node.SelectSingleNode(name) ?? node.AppendChild(doc.CreateElement(name));
			SetAttribute(doc, node, attr, val);
			return node;
		}
	}

	/// <summary>Plain stand-in for the management-service (WMI) queries: there is no such service here, so there is no information.</summary>
	public static class WMI
	{
		public static string GetInfo(string wmiKey, string prefix, string scope, string property, bool throwEx) => "";

		public static string GetWmiInfoJson(string wmiKey, string prefix, string scope, List<string> excludeProps, List<string> includeProps, string condition, bool addHeader, bool formatAsJsonArray, bool valueOnly, out bool hasException)
		{
			hasException = false;
			return formatAsJsonArray ? "[]" : "{}";
		}

		public static void InitWmiForMethod(string query, bool writeEx, string scope, Action<ManagementObjectCollection> method)
		{
		}
	}
}

namespace QuameLix.CommonUtils
{
	public static class VersionUtil
	{
		/// <summary>The operating system's version.</summary>
		public static Version OSVersion2 => Environment.OSVersion.Version;
	}

	public static class RegistryUtil2
	{
		/// <summary>Opens the sub key for reading and hands it to the reader; false when the key is missing.</summary>
		public static bool ReadRegistry(RegistryKey root, string subKey, Func<RegistryKey, bool> reader)
		{
			using (var key = root.OpenSubKey(subKey))
				return key != null && reader(key);
		}
	}
}

namespace QuameLix.CommonUtils.GPU
{
	/// <summary>One graphics adapter as the host lists them.</summary>
	public class GraphicsAdapterEnumItem
	{
		public string Description;
		public string DriverVersion;
		public string DevicePath;
		public ulong AdapterLuid;
		public ushort VendorId;
		public uint DeviceId;
		public ulong DedicatedVideoMemory;
		public ulong SharedSystemMemory;
		public int HwSchEnabled;
	}
}
