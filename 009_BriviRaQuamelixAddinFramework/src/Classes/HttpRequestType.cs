namespace BriviRa.Quamelix.AddinFramework.Classes
{
	/// <summary>How a web API request is sent: its HTTP method, and whether its arguments go as a query, form fields or a text body.</summary>
	public sealed class HttpRequestType
	{
		/// <summary>A GET; the arguments are the query.</summary>
		public static readonly HttpRequestType GET = new HttpRequestType("GET");

		/// <summary>A POST of form fields.</summary>
		public static readonly HttpRequestType POST = new HttpRequestType("POST");

		/// <summary>A POST whose body is given as text (JSON) rather than form fields.</summary>
		public static readonly HttpRequestType POST_STRING = new HttpRequestType("POST");

		public static readonly HttpRequestType PATCH = new HttpRequestType("PATCH");

		public static readonly HttpRequestType DELETE = new HttpRequestType("DELETE");

		HttpRequestType(string value)
		{
			Value = value;
		}

		/// <summary>The HTTP method.</summary>
		public string Value { get; }

		public override string ToString() => Value;
	}
}
