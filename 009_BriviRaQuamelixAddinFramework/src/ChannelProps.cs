using System.Windows.Forms;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>
	/// The properties form of one channel (output): the host shows it to add or edit a channel and reaches the
	/// add-in through it.
	/// </summary>
	public class ChannelProps : Form
	{
		/// <summary>The broadcast status line the host shows while a stream starts, by its localization code.</summary>
		public string BroadcastStatusCode { get; private set; }

		public virtual void SetBroadcastStatusCode(string code)
		{
			BroadcastStatusCode = code;
		}
	}
}
