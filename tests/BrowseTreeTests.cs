/*
 * Checks that a core built from an XML scheme shows its devices, tags and aggregates as a browse
 * tree addressed by colon-joined full names, and when that tree is rebuilt. The build count comes
 * from the "BrowseTreeGeneration" value in StateSaver.Current. Scheme edits and tree reads that
 * must see the current tree go through Host.OnMain, and each test disposes its core in finally.
 */
using System;
using System.IO;
using System.Linq;
using ALVAVIOSystem.Library;
using DarkGray.OpcServer;
using MasterOpc.Configurator;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	public class BrowseTreeTests
	{
		const string Scheme = @"<Element>
  <Element Kind=""Device"" Name=""Dev"">
    <Element Kind=""Tag"" Name=""T1"">
      <Property Name=""Unit"" Value=""V"" />
      <Property Name=""Description"" Value=""Напряжение"" />
      <Element Kind=""Aggregate"" Name=""Max""><Property Name=""AggregateId"" Value=""10"" /></Element>
    </Element>
    <Element Kind=""Tag"" Name=""T2"" />
  </Element>
  <Element Kind=""Device"" Name=""Aux"" />
</Element>";

		/// <summary>
		/// Single throws when no registered item, or more than one, bears this name, so the count
		/// must come from exactly one registered core.
		/// </summary>
		static int Generation() => (int)SoftTech.Diagnostics.StateSaver.Current.Save().Single(item => item.Key == "BrowseTreeGeneration").Value;

		[Fact]
		public void TheTreeOfASchemeIsBrowsedByFullNames()
		{
			var core = Host.NewCore(Scheme);
			try
			{
				var tree = core.GetTreeSpaceThreadSafe();
				// The top, "" or null, answers the devices in the tree's order.
				Assert.Equal(new[] { "Aux", "Dev" }, tree.BrowseChilds("").Select(item => item.FullName));
				Assert.Equal(new[] { "Aux", "Dev" }, tree.BrowseChilds(null).Select(item => item.FullName));
				Assert.Equal(new[] { "Dev:T1", "Dev:T2" }, tree.BrowseChilds("Dev").Select(item => item.FullName));
				Assert.Equal(new[] { "Dev:T1:Max" }, tree.BrowseChilds("Dev:T1").Select(item => item.FullName));

				var device = tree.BrowseItem("Dev");
				// A device is a group in both the DA and the HDA view but an item in neither; a
				// tag is the reverse.
				Assert.Equal(new[] { true, true, false, false }, new[] { device.IsDaGroup, device.IsHdaGroup, device.IsDaItem, device.IsHdaItem });
				var tag = tree.BrowseItem("Dev:T1");
				Assert.Equal(new[] { false, false, true, true }, new[] { tag.IsDaGroup, tag.IsHdaGroup, tag.IsDaItem, tag.IsHdaItem });
				var aggregate = tree.BrowseItem("Dev:T1:Max");
				// An aggregate such as Max is an HDA item only and carries no properties of its
				// own.
				Assert.Equal(new[] { false, true }, new[] { aggregate.IsDaItem, aggregate.IsHdaItem });
				Assert.Empty(aggregate.Properties);

				// Property IDs run 100 to 103. HighEU 100 and LowEU 0 appear although the scheme
				// sets only Unit and Description, so the tree adds them itself. Each item ID is
				// the tag's full name, a colon and the property name.
				Assert.Equal(new[] { "100 Dev:T1:Unit V", "101 Dev:T1:Description Напряжение", "102 Dev:T1:HighEU 100", "103 Dev:T1:LowEU 0" },
					tag.Properties.Select(p => string.Format("{0} {1} {2}", p.PropertyID, p.ItemID, p.Value)));
				Assert.Equal(typeof(double), tag.StandardProperties.ValueType);
				Assert.Equal("Напряжение", tag.StandardProperties.Description);

				// An unknown item gives null, while the children of an unknown parent give an
				// empty list rather than null.
				Assert.Null(tree.BrowseItem("Dev:T3"));
				Assert.Empty(tree.BrowseChilds("Nope:T1"));
				Assert.Equal(1, Generation());
			}
			finally
			{
				Host.Dispose(core);
			}
		}

		/// <summary>
		/// A new root object is browsed at once; a change inside the scheme only when the last
		/// build is over 10 seconds old.
		/// </summary>
		[Fact]
		public void TheTreeIsRebuiltForANewRootAtOnceAndForAChangeAfterTenSeconds()
		{
			var core = Host.NewCore(Scheme);
			try
			{
				// Reads the unit through core.TreeSpace, so it shows the last built tree rather
				// than the live scheme element.
				Func<string> unit = () => Host.OnMain(() => (string)core.TreeSpace.BrowseItem("Dev:T1").Properties[0].Value);
				Action<string> setUnit = value => Host.OnMain(() =>
				{
					PropertiesHlp.FindProperty(SchemeElementHlp.GetChildByFullName(core.Root, "Dev:T1").Data.Properties, "Unit").Value = value;
					ChangeTickManager.Check();
				});
				Assert.Equal("V", unit());
				int generation = Generation();

				// The edit lands right after a build, so the tree keeps "V" and the generation
				// stays the same.
				setUnit("A");
				Assert.Equal("V", unit());
				Assert.Equal(generation, Generation());

				// Reloading a file with T2 renamed to T3 gives a new root, which is rebuilt at
				// once: T3 is found and the generation rises by one.
				File.WriteAllText(Host.PathOf("scheme.xml"), Scheme.Replace("T2", "T3"));
				Host.OnMain(() => ((Schemer)core.Schemer).Load("scheme.xml"));
				Assert.NotNull(Host.OnMain(() => core.TreeSpace.BrowseItem("Dev:T3")));
				Assert.Equal(generation + 1, Generation());

				// Measured from the reload's build, the "mA" edit shows only after more than 9
				// seconds, within the 15 second wait, and costs one more build.
				var built = DateTime.UtcNow;
				setUnit("mA");
				Assert.True(Host.WaitUntil(() => unit() == "mA", 15000));
				Assert.True(DateTime.UtcNow - built > TimeSpan.FromSeconds(9));
				Assert.Equal(generation + 2, Generation());
			}
			finally
			{
				Host.Dispose(core);
			}
		}
	}
}
