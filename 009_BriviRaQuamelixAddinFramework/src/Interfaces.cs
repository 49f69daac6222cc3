namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>The host program that loads the add-ins.</summary>
	public interface IAddinHost
	{
	}

	/// <summary>A stream's statistics source (the add-in's stream monitor) as the host reads it.</summary>
	public interface IStreamStat
	{
	}

	/// <summary>A service's auth object.</summary>
	public interface IAuth
	{
	}
}
