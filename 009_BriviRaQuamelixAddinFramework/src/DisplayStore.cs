/*
 * Collects ping readings per ingest row from concurrent callers and turns them into colored
 * ping-table cells. Each row's sample list is also the lock for that row's timeout count, so
 * UpdateStatus reads a consistent snapshot.
 */
using System.Collections.Generic;
using System.Linq;

namespace BriviRa.Quamelix.AddinFramework
{
	/// <summary>
	/// The ping samples of each ingest row, and their text for the ping table: column 1 the last reading,
	/// column 2 the average, column 3 the loss, each as "text$color".
	/// </summary>
	public class DisplayStore
	{
		readonly List<int>[] samples;
		readonly int[] timeouts;
		readonly ushort maxSamples;

		public DisplayStore(int rows, ushort maxSamples, ushort pingTimeout)
		{
			samples = Enumerable.Range(0, rows).Select(_ => new List<int>()).ToArray();
			timeouts = new int[rows];
			this.maxSamples = maxSamples;
		}

		public void AddSample(int row, int ms)
		{
			lock (samples[row])
			{
				samples[row].Add(ms);
				// A maxSamples of 0 keeps every sample; otherwise the oldest is dropped, so the
				// average covers only the latest maxSamples readings.
				if (maxSamples > 0 && samples[row].Count > maxSamples) samples[row].RemoveAt(0);
			}
		}

		public void AddTimeout(int row)
		{
			lock (samples[row]) timeouts[row]++;
		}

		public int[] GetSamples(int row)
		{
			lock (samples[row]) return samples[row].ToArray();
		}

		public void UpdateStatus(ref string[][] table)
		{
			for (var row = 0; row < samples.Length && row < table.Length; row++)
			{
				int[] pings;
				int lost;
				lock (samples[row]) { pings = samples[row].ToArray(); lost = timeouts[row]; }
				// A row without readings keeps its cells, even when timeouts were counted.
				if (pings.Length == 0) continue;
				var avg = (int)pings.Average();
				table[row][1] = Text(pings[pings.Length - 1]);
				table[row][2] = Text(avg);
				// Loss is timeouts over all attempts, in integer division: 1 timeout and 3 samples
				// gives 100*1/4 = 25%.
				table[row][3] = $"{100 * lost / (lost + pings.Length)}%${(lost == 0 ? "green" : "red")}";
			}
		}

		static string Text(int ms) => $"{ms}ms${(ms < 100 ? "green" : ms < 200 ? "yellow" : "red")}";
	}
}
