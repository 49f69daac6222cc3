/*
 * Checks that AddinLibraryList keeps one entry per file name, replacing it only with a higher
 * version, sorts by menu name and serializes to JSON.
 */
using System.Linq;
using BriviRa.Quamelix.AddinFramework.Classes;
using Xunit;

namespace Tests
{
	public class AddinListTests
	{
		static AddinLibrary Lib(string file, string version, string menuName) =>
			new AddinLibrary(typeof(AddinListTests).Assembly) { Name = file, Version = version, DescriptiveName = menuName };

		[Fact]
		public void AddOrUpdateKeepsTheHigherVersionAndSortOrdersByMenuName()
		{
			var list = new AddinLibraryList();
			list.AddOrUpdate(Lib("b.dll", "1.2.0.0", "Zeta"));
			list.AddOrUpdate(Lib("a.dll", "1.0.0.0", "Alpha"));
			// 1.10 outranks 1.2 by number though not as text, and the later 1.9 does not replace
			// it.
			list.AddOrUpdate(Lib("b.dll", "1.10.0.0", "Zeta"));
			list.AddOrUpdate(Lib("b.dll", "1.9.0.0", "Zeta"));
			list.Sort();

			Assert.Equal(new[] { "Alpha", "Zeta" }, list.Select(l => l.DescriptiveName));
			Assert.Equal("1.10.0.0", list[1].Version);
			Assert.Contains("\"Name\":\"b.dll\"", list.ToJson());
		}
	}
}
