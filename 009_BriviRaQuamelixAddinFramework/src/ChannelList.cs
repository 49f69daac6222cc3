namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>The signed-in host user's channel list.</summary>
	public static class ChannelList
	{
		/// <summary>The host user's e-mail; names the folder of that user's logs.</summary>
		public static string UserMail { get; set; } = "";
	}
}
