namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>The result of an external-browser sign-in as the local listener receives it.</summary>
	public class OAuthResultXbcBeta
	{
		public string code;
		public string error;
	}
}
