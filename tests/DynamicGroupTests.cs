using System;
using AlvaVio.OPC;
using DarkGray.OpcServer;
using MasterOpc.Configurator;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	public class DynamicGroupTests
	{
		const string Scheme = @"<Element>
  <Element Kind=""Device"" Name=""Dev"" IsStarted=""true"">
    <Element Kind=""DynamicGroup"" Name=""G"" />
  </Element>
</Element>";

		/// <summary>A client's DA item on the dynamic group: what it writes names the group's children.</summary>
		class GroupItem : IOpcItem, IWriting
		{
			public int? Written;
			public void OnData(OpcValue value) { }
			public TimeSpan SubscribePeriod => TimeSpan.Zero;
			public string GetFullName() => "Dev:G";
			public void OnWrite(int error) { Written = error; }
		}

		static ISchemeElement Find(Core core, string fullName) => Host.OnMain(() => SchemeElementHlp.GetChildByFullName(core.Root, fullName));

		static void Write(Core core, IProcessingItem group, string names)
		{
			var item = new GroupItem();
			Host.OnMain(() => group.Write(names, item));
			Assert.Equal(0, item.Written);
		}

		[Fact]
		public void ChildrenOfADynamicGroupComeAndGoWithItsListAndWithRuntime()
		{
			Host.InRuntime(Scheme, core =>
			{
				var group = Host.OnMain(() => ((IProcessing)core.Processing).RegisterItem(new GroupItem()));

				Write(core, group, "a;b");
				Assert.True(Host.WaitUntil(() => Find(core, "Dev:G:b") != null));
				var a = Find(core, "Dev:G:a");
				Assert.True(a.Data.IsDaItem);
				// The next static sync gives each child a driver element under the group's.
				Assert.True(Host.WaitUntil(() => core.Processing.DriverItems2.Find(a) != null));
				Assert.Same(core.Processing.DriverItems2.Find(Find(core, "Dev:G")).DriverElement, core.Processing.DriverItems2.Find(a).ParentDriverElement);

				// The same list again leaves the children as they are; a new list rebuilds them.
				Write(core, group, "a;b");
				Assert.Same(a, Find(core, "Dev:G:a"));
				Write(core, group, "a;c");
				Assert.NotNull(Find(core, "Dev:G:c"));
				Assert.Null(Find(core, "Dev:G:b"));
				Assert.NotSame(a, Find(core, "Dev:G:a"));
				Assert.True(Host.WaitUntil(() => core.Processing.DriverItems2.Find(a) == null && core.Processing.DriverItems2.Find(Find(core, "Dev:G:c")) != null));

				// An empty list: no children.
				Write(core, group, "");
				Assert.Empty(Find(core, "Dev:G").TreeElement.ChildElements);

				Write(core, group, "d");
				Assert.NotNull(Find(core, "Dev:G:d"));
				Host.OnMain(() => core.Processing.IsRunTime = false);
				Assert.True(Host.WaitUntil(() => Find(core, "Dev:G:d") == null));
			});
		}
	}
}
