namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>An error as an add-in answers the host in JSON instead of a result.</summary>
	public class ErrorObj
	{
		public string error;
	}
}
