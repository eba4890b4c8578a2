/*
 * Exercises the DA and HDA items that Processing hands out. Client stands in for the toolkit and
 * its clients and stores every callback it receives. Most tests run inside Host.InRuntime on the
 * shared scheme: they register clients through Da or Hda, call item methods through Host.OnMain,
 * and then check what the clients stored. One test drives a RawAdvisor directly over a fresh
 * HistoryDataCache, with no core at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AlvaVio.OPC;
using DarkGray.Opc.Hard;
using DarkGray.Opc.HDA;
using DarkGray.OpcServer;
using MasterOpc.Configurator;
using Xunit;

namespace MasterOpc.Processing.Tests
{
	/// <summary>OPC DA and HDA items of Processing, with the tests playing the toolkit and its clients.</summary>
	public class ItemTests
	{
		/// <summary>
		/// T1 carries Unit, Description and HighEU, which the attribute test reads back. Avg has no
		/// AggregateId while Max and Avg2 set one. T2 is never written, and Off is never started;
		/// the error test relies on both.
		/// </summary>
		const string Scheme = @"<Element>
  <Element Kind=""Device"" Name=""Dev"" IsStarted=""true"">
    <Element Kind=""Tag"" Name=""T1"">
      <Property Name=""Unit"" Value=""V"" /><Property Name=""Description"" Value=""Напряжение"" /><Property Name=""HighEU"" Value=""250"" />
      <Element Kind=""Aggregate"" Name=""Avg"" />
      <Element Kind=""Aggregate"" Name=""Max""><Property Name=""AggregateId"" Value=""10"" /></Element>
      <Element Kind=""Aggregate"" Name=""Avg2""><Property Name=""AggregateId"" Value=""3"" /></Element>
    </Element>
    <Element Kind=""Tag"" Name=""T2"" />
  </Element>
  <Element Kind=""Device"" Name=""Off""><Element Kind=""Tag"" Name=""T"" /></Element>
</Element>";

		/// <summary>A client item of the toolkit: keeps what it is handed.</summary>
		class Client : IOpcItem, IReading, IWriting, IHdaClientItem, IHdaReading, IHdaAttributeReading
		{
			/// <summary>
			/// The period is in milliseconds, and 0 gives TimeSpan.Zero.
			/// </summary>
			public Client(string name, int period = 0) { Id = name; SubscribePeriod = TimeSpan.FromMilliseconds(period); }
			public readonly List<OpcValue> Data = new List<OpcValue>();
			public readonly List<KeyValuePair<OpcHdaValues, int>> Hda = new List<KeyValuePair<OpcHdaValues, int>>();
			/// <summary>
			/// Read, Written and Attribute keep only the last answer, so each test checks them
			/// right after the call that produces it.
			/// </summary>
			public OpcValue Read; public int? Written; public OpcHdaAttribute Attribute;
			public string Id { get; }
			public TimeSpan SubscribePeriod { get; }
			public string GetFullName() => Id;
			/// <summary>
			/// Data is locked because subscription values arrive asynchronously while the test
			/// thread polls Count.
			/// </summary>
			public void OnData(OpcValue value) { lock (Data) Data.Add(value); }
			public int Count { get { lock (Data) return Data.Count; } }
			public void OnRead(OpcValue value) { Read = value; }
			public void OnWrite(int error) { Written = error; }
			public void OnRead(OpcHdaValues values, int result) { Hda.Add(new KeyValuePair<OpcHdaValues, int>(values, result)); }
			public void OnReadAttribute(OpcHdaAttribute attribute) { Attribute = attribute; }
		}

		/// <summary>
		/// The cast selects IProcessing's DA registration. The same call made on Processing
		/// directly returns the HDA item, as Hda below uses.
		/// </summary>
		static IProcessingItem Da(Core core, Client client) => Host.OnMain(() => ((DarkGray.OpcServer.IProcessing)core.Processing).RegisterItem(client));

		/// <summary>
		/// Gives null for an element that is not an HDA item, such as the device Dev.
		/// </summary>
		static IHdaProcessingItem Hda(Core core, string name) => Host.OnMain(() => core.Processing.RegisterItem(new Client(name)));

		static ISchemeElement Element(Core core, string name) => Host.OnMain(() => SchemeElementHlp.GetChildByFullName(core.Root, name));

		[Fact]
		public void DaItemGetsTheDriverValuesAtMostOncePerItsPeriodUntilUnregistered()
		{
			Host.InRuntime(Scheme, core =>
			{
				var fast = new Client("Dev:T1");
				var slow = new Client("Dev:T1", 1000);
				var item = Da(core, fast);
				Da(core, slow);
				var tag = (DeviceSimulator.TagElement)Host.OnMain(() => core.Processing.FindDriverElement(Element(core, "Dev:T1"), typeof(DeviceSimulator.TagElement)));
				// With clients asking for 0 ms and 1000 ms, the driver tag is expected to settle
				// at 400 ms. After the 0 ms client unregisters, the tag follows the remaining 1 s
				// period.
				Assert.True(Host.WaitUntil(() => tag.SubscribePeriod == TimeSpan.FromMilliseconds(400)), tag.SubscribePeriod.ToString());

				Host.OnMain(() => item.Write(1.0, fast));
				Assert.Equal(0, fast.Written);
				// Both clients get the first value. The second write reaches fast at once but
				// reaches slow only after slow's period, and the next asserts check that order.
				Assert.True(Host.WaitUntil(() => fast.Count == 1 && slow.Count == 1));
				Host.OnMain(() => item.Write(2.0, fast));
				Assert.True(Host.WaitUntil(() => fast.Count == 2));
				Assert.Equal(1, slow.Count);
				Assert.True(Host.WaitUntil(() => slow.Count == 2));
				Assert.Equal(new object[] { 1.0, 2.0 }, slow.Data.Select(v => v.Value));
				// After the pause fast still holds 2 values, so an unchanged value is not sent
				// again.
				Thread.Sleep(300);
				Assert.Equal(2, fast.Count);

				Host.OnMain(() => item.Read(fast));
				Assert.Equal(2.0, fast.Read.Value);
				// The tag's single runtime property counts writes, so it reads 2 after the two
				// writes.
				var writeCount = Host.OnMain(() => Element(core, "Dev:T1").Data.RuntimeProperties.Cast<IRuntimeProperty>().Single());
				Assert.Equal(2, writeCount.Value);

				Host.OnMain(() => item.Unregister(fast));
				Assert.True(Host.WaitUntil(() => tag.SubscribePeriod == TimeSpan.FromSeconds(1)), tag.SubscribePeriod.ToString());
				// The unregistered fast client receives nothing more, while slow gets 3.0 as its
				// third value.
				Host.OnMain(() => item.Write(3.0, slow));
				Assert.True(Host.WaitUntil(() => slow.Count == 3));
				Assert.Equal(2, fast.Count);
			});
		}

		[Fact]
		public void DaReadAndWriteAnswerErrorsWhereTheDriverHasNoValueOrNoElement()
		{
			Host.InRuntime(Scheme, core =>
			{
				var unwritten = new Client("Dev:T2");
				Host.OnMain(() => Da(core, unwritten).Read(unwritten));
				// T2 was never written, so the driver has no value for it and the read answers
				// BadOutOfService.
				Assert.Equal(OpcQuality.BadOutOfService, unwritten.Read.Quality);

				var device = new Client("Dev");
				var item = Da(core, device);
				// Dev is a device, not a value element: its read answers BadNotConnected and its
				// write answers E_ABORT.
				Host.OnMain(() => item.Read(device));
				Assert.Equal(OpcQuality.BadNotConnected, device.Read.Quality);
				Host.OnMain(() => item.Write(1.0, device));
				Assert.Equal(ResultHlp.E_ABORT, device.Written);

				var stopped = new Client("Off:T");
				// Off is not started, so its tag has no driver element and the write answers
				// E_ABORT.
				Host.OnMain(() => Da(core, stopped).Write(1.0, stopped));
				Assert.Equal(ResultHlp.E_ABORT, stopped.Written);
			});
		}

		[Fact]
		public void HdaItemsAndAggregatesAreRegisteredForHdaElementsOnly()
		{
			Host.InRuntime(Scheme, core =>
			{
				Assert.Null(Hda(core, "Dev"));
				var aggregates = Host.OnMain(() => core.Processing.RegisterAggregates(new Client("Dev:T1")));
				// RegisterAggregates returns items indexed by aggregate id. Avg sits at 3 and Max
				// at 10, and slot 8 is null because T1 has no aggregate with that id.
				Assert.Same(Hda(core, "Dev:T1:Avg"), aggregates[3]);
				Assert.Same(Hda(core, "Dev:T1:Max"), aggregates[10]);
				Assert.Null(aggregates[8]);
			});
		}

		[Fact]
		public void HdaReadsAnswerTheDriverHistoryAndAdvisePushesNewValuesUntilUnadvised()
		{
			Host.InRuntime(Scheme, core =>
			{
				var writer = new Client("Dev:T1");
				var da = Da(core, writer);
				var start = DateTime.UtcNow;
				// Each of the 25 writes lands in history, so a ReadRaw from start answers the
				// values 1 to 25 in order, with result 0.
				for (int i = 1; i <= 25; i++)
					Host.OnMain(() => da.Write((double)i, writer));

				var reader = new Client("Dev:T1");
				var item = Hda(core, "Dev:T1");
				Host.OnMain(() => item.ReadRaw(start, DateTime.UtcNow, false, 0, reader));
				var raw = reader.Hda.Single();
				Assert.Equal(0, raw.Value);
				Assert.Equal(Enumerable.Range(1, 25).Select(i => (object)(double)i), raw.Key.Values);

				// TimeStamps[12] is the 13th raw value, so ReadAtTime answers 13.0.
				Host.OnMain(() => item.ReadAtTime(raw.Key.TimeStamps[12], reader));
				Assert.Equal(new object[] { 13.0 }, reader.Hda[1].Key.Values);

				// Aggregate id 10, which is Max in the scheme, answers the single value 25.0 over
				// the same span.
				Host.OnMain(() => core.Processing.RegisterAggregates(writer)[10].ReadRaw(start, DateTime.UtcNow, false, 0, reader));
				Assert.Equal(new object[] { 25.0 }, reader.Hda[2].Key.Values);

				var advised = new Client("Dev:T1");
				// The advise starts one tick after the last stored value, so it replays nothing
				// old and its only answer is 26.0. After Unadvise, the write of 27.0 adds no
				// further answer.
				var advise = Host.OnMain(() => item.AdviseRaw(raw.Key.TimeStamps[24].AddTicks(1), TimeSpan.Zero, advised));
				Host.OnMain(() => da.Write(26.0, writer));
				Assert.Equal(new object[] { 26.0 }, advised.Hda.Single().Key.Values);
				Host.OnMain(() => item.Unadvise(advise));
				Host.OnMain(() => da.Write(27.0, writer));
				Assert.Single(advised.Hda);
			});
		}

		[Fact]
		public void RawAdvisorSendsEachCachedValueOnce()
		{
			var start = DateTime.UtcNow.AddMinutes(-1);
			var cache = new HistoryDataCache();
			var reader = new Client("Dev:T1");
			var advisor = new RawAdvisor(cache, reader, TimeSpan.Zero, start);
			// The explicit read answers first with no values, giving a length of 0. The first tick
			// then sends the one cached value, and the second tick finds nothing new, so the
			// lengths are 0, 1, 0.
			advisor.ExplicitReading.OnRead(new OpcHdaValues(), 0);
			cache.SetValues(start, start, new[] { new OpcValue(1.0, OpcQuality.Good, start.AddSeconds(1)) });
			advisor.OnTick();
			advisor.OnTick();
			Assert.Equal(new[] { 0, 1, 0 }, reader.Hda.Select(read => read.Key.Values.Length));
		}

		[Fact]
		public void HdaAttributesAnswerOneStampedValueFromTheElementAndModifiedReadsAnswerNone()
		{
			Host.InRuntime(Scheme, core =>
			{
				var client = new Client("Dev:T1");
				var item = Hda(core, "Dev:T1");
				Func<OpcHdaAttributeId, OpcHdaAttribute> read = id =>
				{
					// Each attribute read must answer with the same id it asked for.
					Host.OnMain(() => item.ReadAttribute(DateTime.MinValue, DateTime.UtcNow, (int)id, client));
					Assert.Equal((int)id, client.Attribute.Id);
					return client.Attribute;
				};
				Assert.Equal(new object[] { (short)5 }, read(OpcHdaAttributeId.DataType).Values);
				Assert.Equal(new object[] { "Напряжение" }, read(OpcHdaAttributeId.ItemDescription).Values);
				Assert.Equal(new object[] { "V" }, read(OpcHdaAttributeId.EngineeringUnits).Values);
				// LowEU is not set in the scheme and answers 0.0; HighEU answers the scheme's 250
				// as a double.
				Assert.Equal(new object[] { 0.0 }, read(OpcHdaAttributeId.LowEUInfo).Values);
				var high = read(OpcHdaAttributeId.HighEUInfo);
				Assert.Equal(new object[] { 250.0 }, high.Values);
				// Every attribute answers a single timestamp, and the same one is shared across
				// attributes.
				Assert.Equal(read(OpcHdaAttributeId.DataType).TimeStamps, high.TimeStamps);
				Assert.Single(high.TimeStamps);
				// HighIR has no value on the element, so its Values are null.
				Assert.Null(read(OpcHdaAttributeId.HighIR).Values);

				// ReadModified answers once, with result 0 and no values.
				Host.OnMain(() => item.ReadModified(DateTime.MinValue, DateTime.UtcNow, 0, client));
				Assert.Equal(0, client.Hda.Single().Value);
				Assert.Empty(client.Hda.Single().Key.Values);
			});
		}
	}
}
