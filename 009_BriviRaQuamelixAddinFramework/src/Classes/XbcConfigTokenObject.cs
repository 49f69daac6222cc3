namespace BriviRa.Quamelix.AddinFramework.Classes
{
	/// <summary>A signed-in account as the host stores it: its token, name and the add-in's storage id (JSON).</summary>
	public class XbcConfigTokenObject
	{
		public string token;
		public string username;
		public string storageId;
	}
}
