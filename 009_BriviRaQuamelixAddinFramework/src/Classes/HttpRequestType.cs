namespace BriviRa.Quamelix.AddinFramework.Classes
{
	/// <summary>The kind of a web API request, with its HTTP verb.</summary>
	public sealed class HttpRequestType
	{
		public static readonly HttpRequestType GET = new HttpRequestType("GET");
		/// <summary>A POST whose body is a string (JSON) rather than form values.</summary>
		public static readonly HttpRequestType POST_STRING = new HttpRequestType("POST");
		public static readonly HttpRequestType PATCH = new HttpRequestType("PATCH");
		public static readonly HttpRequestType DELETE = new HttpRequestType("DELETE");

		HttpRequestType(string value)
		{
			Value = value;
		}

		/// <summary>The HTTP verb.</summary>
		public string Value { get; }

		public override string ToString() => Value;
	}
}
