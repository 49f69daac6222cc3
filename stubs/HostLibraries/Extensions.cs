// Stand-in for the host control library's extension methods (QuameLix.ControlLibrary.Extensions):
// deep copy, dictionary and XML helpers and JavaScript string encoding, done for real.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using Newtonsoft.Json;

namespace QuameLix.ControlLibrary.Extensions
{
	public static class ObjectExtensions
	{
		/// <summary>A deep copy of the object graph, field by field.</summary>
		public static T Copy<T>(this T obj) => (T)DeepCopy(obj, new Dictionary<object, object>(ReferenceComparer.Instance));

		static object DeepCopy(object obj, Dictionary<object, object> done)
		{
			if (obj == null) return null;
			var type = obj.GetType();
			if (type.IsPrimitive || type.IsEnum || obj is string || obj is decimal || obj is DateTime || obj is Delegate || obj is Type || obj is Guid)
				return obj;
			if (done.TryGetValue(obj, out var existing)) return existing;
			if (obj is Array array)
			{
				var copy = (Array)array.Clone();
				done[obj] = copy;
				if (!type.GetElementType().IsPrimitive)
					for (var i = 0; i < array.Length; i++) copy.SetValue(DeepCopy(array.GetValue(i), done), i);
				return copy;
			}
			var clone = MemberwiseCloneOf(obj);
			done[obj] = clone;
			for (var t = type; t != null; t = t.BaseType)
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (!f.FieldType.IsPrimitive) f.SetValue(clone, DeepCopy(f.GetValue(obj), done));
			return clone;
		}

		static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

		static object MemberwiseCloneOf(object obj) => CloneMethod.Invoke(obj, null);

		class ReferenceComparer : IEqualityComparer<object>
		{
			public static readonly ReferenceComparer Instance = new ReferenceComparer();
			public new bool Equals(object x, object y) => ReferenceEquals(x, y);
			public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
		}
	}

	public static class Dictionary
	{
		/// <summary>"k1:v1&k2:v2" style text, with the given pair and key/value separators.</summary>
		public static string ToString(this IDictionary<string, string> dict, string separator, string keyValueSeparator)
			=> string.Join(separator, dict.Select(kv => kv.Key + keyValueSeparator + kv.Value));
	}

	public static class StringExtensions
	{
		/// <summary>The text converted to the given type, through the type's converter.</summary>
		public static object GetValueAsObject(this string value, Type type)
		{
			var underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null && string.IsNullOrEmpty(value)) return null;
			return TypeDescriptor.GetConverter(underlying ?? type).ConvertFromInvariantString(value);
		}

		/// <summary>The text as a quoted JavaScript string literal.</summary>
		public static string EncodeJsString(this string s) => HttpUtility.JavaScriptStringEncode(s ?? "", true);
	}

	public static class ControlExtensions
	{
		/// <summary>Runs the action on the control's thread, waiting for it.</summary>
		public static void InvokeIfRequired(this Control control, Action action)
		{
			if (control.InvokeRequired) control.Invoke(action); else action();
		}

		/// <summary>Runs the action on the control's thread, waiting for it (as InvokeIfRequired).</summary>
		public static void InvokeIfRequired2(this Control control, Action action) => control.InvokeIfRequired(action);

		/// <summary>Runs the action on the control's thread later (at once when its window is not made yet).</summary>
		public static void BeginInvokeIfRequired(this Control control, Action action) => frmEx.BeginInvokeIfRequired(control, action);
	}

	public static class JsonExtensions
	{
		public static T FromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

		public static string ToJson(this object obj) => JsonConvert.SerializeObject(obj);
	}

	public static class XmlExtensions
	{
		public static string GetXmlValueDef(this XmlNode node, string attr, string def) => CommonUtils.Xml.GetXmlValueDef(node, attr, def);

		public static void SetAttribute(this XmlDocument doc, XmlNode node, string attr, string val) => CommonUtils.Xml.SetAttribute(doc, node, attr, val);
	}
}
