namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>The result of an external-browser sign-in as the local listener receives it.</summary>
	public class OAuthResultXbcBeta
	{
		public string code;
		public string error;
	}
}

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>A token the host's own sign-in window got for the service.</summary>
	public class OAuthSocialWindowUserObj
	{
		public string access_token;
	}
}
