namespace BriviRa.Quamelix.AddinFramework.Classes
{
	/// <summary>A signed-in service account's token as the host keeps it.</summary>
	public class SocialInfo
	{
		public string token;
		public string id;
		public string name;
		public string refresh;
		public long expires_in;
		public long token_issued;
	}
}
