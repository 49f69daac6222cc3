namespace BriviRa.Quamelix.AddinFramework
{
	public static class Json
	{
		/// <summary>The text as a quoted JavaScript/JSON string literal.</summary>
		public static string EncodeJsString(string s) => QuameLix.ControlLibrary.Extensions.StringExtensions.EncodeJsString(s);
	}
}
