/*
 * Checks how a resolution list is read from XML attributes, sorted, written back to XML and JSON,
 * deep-cloned and compared entry by entry, and how a resolution's aspect ratio and orientation
 * follow from its width and height. Every list is built through List, which wraps the given
 * elements in a root element before FromXml parses them.
 */
using System.Linq;
using BriviRa.Quamelix.AddinFramework;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	public class ResolutionListTests
	{
		/// <summary>
		/// Wraps the entries in the Resolutions root that FromXml expects, so each test only writes
		/// the resolution elements.
		/// </summary>
		static ResolutionList List(string inner)
		{
			var list = new ResolutionList();
			list.FromXml("<Resolutions>" + inner + "</Resolutions>");
			return list;
		}

		[Fact]
		public void ListIsReadSortedWrittenAndReadBack()
		{
			// The first entry sets desc, selected and maxFPS, the second only available, and the
			// third only aspectRatio, so each attribute is read on its own.
			var list = List(@"<resolution width='1920' height='1080' desc='Full HD' selected='1' maxFPS='59.94'/>
				<resolution width='1280' height='800' available='1'/>
				<resolution width='1280' height='720' aspectRatio='16:9'/>");
			Assert.Equal(59.94m, list[0].MaxFPS);
			Assert.True(list[0].Selected);
			Assert.True(list[1].Available);

			// The sort goes by width, then by height: both 1280 entries come before 1920, and 720
			// comes before 800.
			list.Sort();
			Assert.Equal(new[] { "1280x720", "1280x800", "1920x1080" }, list.Select(r => r.Width + "x" + r.Height));

			// Reading the written XML back must give a list equal to the sorted one, entry for
			// entry and in the same order.
			var back = List(list.ToXml());
			Assert.True(back == list);
			// After sorting, the 1920 x 1080 entry is third. Its desc comes from the XML, and the
			// ratio is reduced because no aspectRatio was given: 1920 and 1080 share 120, which
			// gives 16:9.
			Assert.Equal("1920 x 1080 - Full HD (16:9)", back[2].LongDesc);

			var json = JArray.Parse(list.ToJson());
			Assert.Equal(3, json.Count);
			Assert.Equal("1280", (string)json[1]["width"]);
			// The 1280 x 800 entry also has no aspectRatio, so its text carries the reduced ratio:
			// 1280 and 800 share 160, which gives 8:5.
			Assert.Equal("1280 x 800 (8:5)", (string)json[1]["text"]);
		}

		[Fact]
		public void ListsAreEqualOnlyWithTheSameEntriesInTheSameOrder()
		{
			var list = List("<resolution width='1280' height='720'/><resolution width='1920' height='1080'/>");
			var clone = (ResolutionList)list.Clone();
			Assert.True(clone.Equals(list));
			// Clone copies each entry instead of sharing it, so changing a cloned entry must leave
			// the source list as it was.
			Assert.NotSame(list[0], clone[0]);

			clone[0].Selected = true;
			Assert.False(list[0].Selected);
			Assert.True(clone != list);

			var shorter = List("<resolution width='1280' height='720'/>");
			Assert.False(shorter.Equals(list));
			Assert.False(list.Equals(shorter));
			// Lists of different length are unequal from either side, and so is an empty list.
			Assert.False(new ResolutionList().Equals(list));

			var reversed = List("<resolution width='1920' height='1080'/><resolution width='1280' height='720'/>");
			Assert.False(reversed.Equals(list));
		}

		/// <summary>
		/// Width and height are divided by their greatest common divisor, and the width stays
		/// first. 1366 x 768 share 2, which gives 683:384 (landscape). 1080 x 1920 share 120, which
		/// gives 9:16 (portrait). Equal sides give 1:1, which is neither portrait nor landscape.
		/// </summary>
		[Theory]
		[InlineData(1366, 768, "683:384", false, true)]
		[InlineData(1080, 1920, "9:16", true, false)]
		[InlineData(720, 720, "1:1", false, false)]
		public void AspectRatioIsReducedKeepingOrientation(int w, int h, string ratio, bool portrait, bool landscape)
		{
			var r = new Resolution { Width = w, Height = h };
			Assert.Equal(ratio, r.GetComputedAspectRatio());
			Assert.Equal(portrait, r.IsPortrait);
			Assert.Equal(landscape, r.IsLandscape);
			Assert.Equal($"{w} x {h} ({ratio})", r.LongDesc2);
			Assert.Equal(ratio, r.AspectRatio);
		}
	}
}
