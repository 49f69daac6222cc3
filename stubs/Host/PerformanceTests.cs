// Stand-in for the host application's bandwidth and CPU tests (its media engine is not here): a timed
// TCP send to the channel's ingest, and a short timed encoding-like loop with the process's CPU use.
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BriviRa.Quamelix.AddinFramework;

namespace Host
{
	public static class PerformanceTests
	{
		/// <summary>
		/// Connects to the ingest of the channel's RTMP URL (host and port), sends the stream key as the first line,
		/// then sends lines of test data for durationMs; the result is the average send rate (0 when it did not
		/// connect).
		/// </summary>
		public static BWTestResult Bandwidth(Channel channel, int connPollMs, int connTimeoutMs, int pollMs, int durationMs, Action<BWTestConnectionEventArgs> onConnection, Action<BWTestPollEventArgs> onPoll)
		{
			var result = new BWTestResult();
			if (!Uri.TryCreate(channel?.RtmpUrl ?? "", UriKind.Absolute, out var uri))
				return result;
			using (var client = new TcpClient())
			{
				var watch = Stopwatch.StartNew();
				var connect = client.ConnectAsync(uri.Host, uri.Port > 0 ? uri.Port : 1935);
				while (!WaitQuietly(connect, Math.Max(1, connPollMs)) && watch.ElapsedMilliseconds < connTimeoutMs)
					onConnection?.Invoke(new BWTestConnectionEventArgs { ConnectionPollMs = (int)watch.ElapsedMilliseconds });
				var connected = connect.Status == TaskStatus.RanToCompletion;
				onConnection?.Invoke(new BWTestConnectionEventArgs { Connected = connected, ConnectionPollMs = (int)watch.ElapsedMilliseconds });
				if (!connected)
					return result;

				var stream = client.GetStream();
				var key = Encoding.ASCII.GetBytes(channel.StreamName + "\n");
				stream.Write(key, 0, key.Length);
				var line = Encoding.ASCII.GetBytes(new string('x', 64 * 1024 - 1) + "\n");
				long sent = 0;
				var nextPoll = Math.Max(1, pollMs);
				watch.Restart();
				while (watch.ElapsedMilliseconds < durationMs)
				{
					stream.Write(line, 0, line.Length);
					sent += line.Length;
					if (watch.ElapsedMilliseconds >= nextPoll)
					{
						onPoll?.Invoke(new BWTestPollEventArgs { TestingPollMs = (int)watch.ElapsedMilliseconds, AvgSendBytesPerSec = sent * 1000 / Math.Max(1, watch.ElapsedMilliseconds) });
						nextPoll += Math.Max(1, pollMs);
					}
				}
				var seconds = Math.Max(0.001, watch.Elapsed.TotalSeconds);
				onPoll?.Invoke(new BWTestPollEventArgs { TestingPollMs = (int)watch.ElapsedMilliseconds, AvgSendBytesPerSec = (long)(sent / seconds) });
				result.AvgSendKilobitsPerSecond = sent * 8 / 1000.0 / seconds;
			}
			return result;
		}

		static bool WaitQuietly(Task task, int ms)
		{
			try { return task.Wait(ms); }
			catch (AggregateException) { return true; }
		}

		static long checksum;

		/// <summary>
		/// Each sample: the process's CPU use over 100 ms (the load), and the time a checksum over one 960x540 frame
		/// takes, as the share of the machine that 30 such frames a second need (the encoding), in percent.
		/// </summary>
		public static CpuTestResult Cpu(int samples, Action<CpuTestSampleEventArgs> onSample)
		{
			var frame = new byte[960 * 540 * 3 / 2];
			new Random(1).NextBytes(frame);
			var process = Process.GetCurrentProcess();
			float total = 0, encoding = 0;
			for (var i = 1; i <= samples; i++)
			{
				process.Refresh();
				var cpu = process.TotalProcessorTime;
				var wall = Stopwatch.StartNew();
				Thread.Sleep(100);
				process.Refresh();
				var load = (float)((process.TotalProcessorTime - cpu).TotalMilliseconds / wall.Elapsed.TotalMilliseconds / Environment.ProcessorCount * 100);

				var work = Stopwatch.StartNew();
				long sum = 0;
				foreach (var b in frame) sum = sum * 31 + b;
				checksum = sum;
				var encode = (float)(work.Elapsed.TotalMilliseconds * 30 / 1000 / Environment.ProcessorCount * 100);

				total += load;
				encoding += encode;
				onSample?.Invoke(new CpuTestSampleEventArgs { SamplingCount = i, CpuTotalPercent = load, CpuEncodingPercent = encode });
			}
			return new CpuTestResult { total = samples > 0 ? total / samples : 0, encoding = samples > 0 ? encoding / samples : 0 };
		}
	}
}
