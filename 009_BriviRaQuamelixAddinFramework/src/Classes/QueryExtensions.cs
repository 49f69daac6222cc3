using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace BriviRa.Quamelix.AddinFramework.Classes
{
	/// <summary>Request parameters (name to value) as form values or as a query string.</summary>
	public static class QueryExtensions
	{
		public static NameValueCollection ToNameValueCollection(this IDictionary<string, string> queries)
		{
			var collection = new NameValueCollection();
			if (queries != null)
				foreach (var kv in queries)
					collection.Add(kv.Key, kv.Value);
			return collection;
		}

		/// <summary>"name=value&amp;..." with names and values escaped.</summary>
		public static string ToQueryString(this IDictionary<string, string> queries)
		{
			return queries == null ? "" : string.Join("&", queries.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
		}
	}
}
