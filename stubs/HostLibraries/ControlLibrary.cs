// Stand-in for the host application's control library (QuameLix.ControlLibrary), which is not here:
// the helpers and controls the add-ins and the framework call, doing the plain work for real.
using System;
using System.Net;
using System.Threading;
using System.Web;

namespace QuameLix.ControlLibrary
{
	public static partial class Utils
	{
		public static string XmlEscape(string unescaped) => unescaped == null ? null : System.Security.SecurityElement.Escape(unescaped);

		public static string XmlUnescape(string escaped) => escaped == null ? null : HttpUtility.HtmlDecode(escaped);
	}

	/// <summary>The host library's ping helper: the callback of a timed TCP connect.</summary>
	public class PingThread
	{
		public class ConnectionCallbackInfo
		{
			public string addr;
			public string host;
			public IPAddress ip;
			public ManualResetEvent mre;
			public int port;
			public bool pvDebug;
		}

		/// <summary>Called when a timed connect attempt completes (answered by the peer): signals the waiting pinger.</summary>
		public static void ConnectCallback(IAsyncResult ar)
		{
			(ar.AsyncState as ConnectionCallbackInfo)?.mre?.Set();
		}
	}
}
