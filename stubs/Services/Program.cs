// Stand-in for the streaming services (not reachable from here): one small HTTP server on 127.0.0.1
// serving, with in-memory state, the endpoints the add-ins call, and one ingest port.
using System;
using System.Threading;

namespace Services
{
	public static class Program
	{
		/// <summary>Services.exe PORT [INGESTPORT]: prints the settings that point the add-ins at it (NAME=value), then serves until killed.</summary>
		public static int Main(string[] args)
		{
			if (args.Length < 1 || !int.TryParse(args[0], out var port))
			{
				Console.Error.WriteLine("usage: Services.exe PORT [INGESTPORT]");
				return 2;
			}
			var ingestPort = args.Length > 1 && int.TryParse(args[1], out var p) ? p : 0;
			using (var host = ServiceHost.Start(port, ingestPort))
			{
				Console.Error.WriteLine($"services on {host.BaseUrl}, ingest on port {host.Ingest.Port}, IVS stream key {host.Twitch.IvsStreamKey}");
				foreach (var setting in host.Settings)
					Console.WriteLine($"{setting.Key}={setting.Value}");
				Console.Out.Flush();
				Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}
	}
}
