// Stand-in protocol driver: simulated devices instead of real hardware. Tags keep the values
// written to them and their history, aggregates compute over a tag's history, and a dynamic
// group lists the tags named by the value written to it. Settings.xml names its factory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using AlvaVio.MasterOpc.Common;
using AlvaVio.OPC;
using MasterOpc.Configurator;

namespace DeviceSimulator
{
	public class SimulatorDriverFactory : IDriverFactory
	{
		public IServices Services { get; set; }

		public IDescriptionGenerator CreateGenerator()
		{
			return new SimulatorDescriptionGenerator();
		}

		public IDriver CreateDriver()
		{
			return new SimulatorDriver(Services);
		}
	}

	/// <summary>The description of the simulated devices, DeviceSimulator.description.xml.</summary>
	public class SimulatorDescriptionGenerator : IDescriptionGenerator
	{
		public string Description
		{
			get
			{
				using (var stream = typeof(SimulatorDescriptionGenerator).Assembly.GetManifestResourceStream("DeviceSimulator.description.xml"))
				using (var reader = new StreamReader(stream))
					return reader.ReadToEnd();
			}
		}
	}

	/// <summary>An element of the simulated device tree.</summary>
	public abstract class SimulatedElement : IDriverElement
	{
		protected readonly List<SimulatedElement> children = new List<SimulatedElement>();

		protected SimulatedElement(SimulatorDriver driver, IElementOptions options, IItemCallback callback)
		{
			Driver = driver ?? (SimulatorDriver)this;
			Kind = options?.Kind;
			Name = options?.Context.ConfigurationName;
			Options = options;
			Callback = callback;
		}

		public SimulatorDriver Driver { get; }
		public string Kind { get; }
		public string Name { get; }
		public IElementOptions Options { get; }
		public IItemCallback Callback { get; }

		/// <summary>The kinds this element takes as children.</summary>
		protected abstract SimulatedElement CreateChild(string kind, IElementOptions options, IItemCallback callback);

		public IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			var child = CreateChild(options.Kind, options, callback);
			if (child == null)
				throw new UserException(string.Format("Элемент '{0}' не может содержать элемент вида '{1}'", Name, options.Kind));
			lock (children)
				children.Add(child);
			return child;
		}

		public void RemoveChild(IDriverElement element)
		{
			lock (children)
				children.Remove((SimulatedElement)element);
		}

		public object GetService(Type serviceType)
		{
			return serviceType.IsInstanceOfType(this) ? this : null;
		}

		public virtual void Dump(TextWriter writer, string indent)
		{
			writer.WriteLine("{0}{1} '{2}' {3}", indent, Kind, Name, State);
			lock (children)
				foreach (var child in children)
					child.Dump(writer, indent + "  ");
		}

		protected virtual string State => "";
	}

	/// <summary>
	/// The simulated bus: its children are devices. It is startable, as the driver-thread
	/// adapter expects of a driver.
	/// </summary>
	public class SimulatorDriver : SimulatedElement, IDriver, IStartableElement, SoftTech.Diagnostics.IDumping
	{
		public SimulatorDriver(IServices services) : base(null, null, null)
		{
			Services = services;
		}

		public IServices Services { get; }

		protected override SimulatedElement CreateChild(string kind, IElementOptions options, IItemCallback callback)
		{
			return kind == "Device" ? new DeviceElement(this, options, callback) : null;
		}

		public void LogFrame(FrameKind kind, object value, string description)
		{
			Services?.Logger.AddFrame(Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""), kind, description);
		}

		/// <summary>The devices start one by one; the bus itself has nothing more to start.</summary>
		public void Start()
		{
		}

		/// <summary>Stopping the bus stops its devices.</summary>
		public void Stop()
		{
			lock (children)
				foreach (DeviceElement device in children)
					device.Stop();
		}

		public void Dump(string folder)
		{
			using (var writer = new StreamWriter(Path.Combine(folder, "Simulator.txt")))
				Dump(writer, "");
		}

		public void Dispose()
		{
			lock (children)
				children.Clear();
		}
	}

	public class DeviceElement : SimulatedElement, IStartableElement
	{
		public DeviceElement(SimulatorDriver driver, IElementOptions options, IItemCallback callback) : base(driver, options, callback)
		{
		}

		public bool IsStarted { get; private set; }

		public void Start()
		{
			IsStarted = true;
		}

		public void Stop()
		{
			IsStarted = false;
		}

		protected override SimulatedElement CreateChild(string kind, IElementOptions options, IItemCallback callback)
		{
			switch (kind)
			{
				case "Tag": return new TagElement(Driver, options, callback);
				case "DynamicGroup": return new GroupElement(Driver, options, callback);
				default: return null;
			}
		}

		protected override string State => IsStarted ? "запущен" : "остановлен";
	}

	/// <summary>A tag: keeps the values written to it and their history.</summary>
	public class TagElement : SimulatedElement, IRuntimeElement, IHistoricRuntimeElement
	{
		/// <summary>History reads answer in chunks of this many values.</summary>
		public const int ChunkSize = 10;

		readonly List<OpcValue> history = new List<OpcValue>();
		readonly List<Advising> advisings = new List<Advising>();
		OpcValue current;
		int writeCount;
		SimulatedElement writeCountElement;

		public TagElement(SimulatorDriver driver, IElementOptions options, IItemCallback callback) : base(driver, options, callback)
		{
		}

		public TimeSpan SubscribePeriod { get; private set; }

		protected override SimulatedElement CreateChild(string kind, IElementOptions options, IItemCallback callback)
		{
			switch (kind)
			{
				case "Aggregate": return new AggregateElement(this, options, callback);
				case "WriteCount": return writeCountElement = new ValueElement(Driver, options, callback);
				default: return null;
			}
		}

		public OpcValue[] History(DateTime startTime, DateTime endTime)
		{
			lock (history)
				return history.Where(value => value.Time >= startTime && value.Time <= endTime).ToArray();
		}

		public virtual void Write(object value, IWriteAnswer answer)
		{
			OpcValue written;
			Advising[] advised;
			lock (history)
			{
				var time = DateTime.UtcNow;
				if (current != null && time <= current.Time)
					time = current.Time.AddTicks(1);
				written = current = new OpcValue(value, OpcQuality.Good, time);
				history.Add(written);
				writeCount++;
				advised = advisings.ToArray();
			}
			Driver.LogFrame(FrameKind.Send, value, string.Format("Запись '{0}'", Name));
			answer.OnWrite(ResultHlp.S_OK);
			Callback?.OnData(written);
			writeCountElement?.Callback.OnData(new OpcValue(writeCount, OpcQuality.Good, written.Time));
			foreach (var advising in advised)
				advising.Answer.OnRead(new[] { written });
		}

		public void Read(IReadAnswer answer)
		{
			var value = current;
			if (value == null)
			{
				answer.OnRead(ResultHlp.E_FAIL);
				return;
			}
			Driver.LogFrame(FrameKind.Receive, value.Value, string.Format("Чтение '{0}'", Name));
			answer.OnRead(value);
		}

		public void OnChange()
		{
			SubscribePeriod = Callback.SubscribePeriod;
		}

		/// <summary>Answers the values from startTime to endTime, in chunks; the last chunk ends the read.</summary>
		public void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer answer)
		{
			var values = History(startTime, endTime);
			for (int i = ChunkSize; i < values.Length; i += ChunkSize)
				answer.OnRead(values.Skip(i - ChunkSize).Take(ChunkSize).ToArray(), true);
			answer.OnRead(values.Skip((values.Length - 1) / ChunkSize * ChunkSize).ToArray());
		}

		/// <summary>Answers the values since startTime, then each new value until cancelled.</summary>
		public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer)
		{
			var advising = new Advising(this, answer);
			OpcValue[] past;
			lock (history)
			{
				past = history.Where(value => value.Time >= startTime).ToArray();
				advisings.Add(advising);
			}
			if (past.Length > 0)
				answer.OnRead(past);
			return advising;
		}

		protected override string State => string.Format("значение {0}, записей {1}, период {2}", current?.Value, writeCount, SubscribePeriod);

		class Advising : IHistoricAdvising
		{
			readonly TagElement tag;
			public readonly IHistoricAdviseAnswer Answer;

			public Advising(TagElement tag, IHistoricAdviseAnswer answer)
			{
				this.tag = tag;
				Answer = answer;
			}

			public void Cancel()
			{
				lock (tag.history)
					tag.advisings.Remove(this);
			}
		}
	}

	/// <summary>A runtime property: the driver pushes its value through the callback.</summary>
	public class ValueElement : SimulatedElement
	{
		public ValueElement(SimulatorDriver driver, IElementOptions options, IItemCallback callback) : base(driver, options, callback)
		{
		}

		protected override SimulatedElement CreateChild(string kind, IElementOptions options, IItemCallback callback)
		{
			return null;
		}
	}

	/// <summary>An HDA aggregate of its tag's history: Average, Minimum or Maximum by AggregateId.</summary>
	public class AggregateElement : SimulatedElement, IHistoricRuntimeElement
	{
		readonly TagElement tag;

		public AggregateElement(TagElement tag, IElementOptions options, IItemCallback callback) : base(tag.Driver, options, callback)
		{
			this.tag = tag;
			AggregateId = Convert.ToInt32(options.Properties["AggregateId"].Value, CultureInfo.InvariantCulture);
		}

		public int AggregateId { get; }

		protected override SimulatedElement CreateChild(string kind, IElementOptions options, IItemCallback callback)
		{
			return null;
		}

		public void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer answer)
		{
			var values = tag.History(startTime, endTime).Select(value => Convert.ToDouble(value.Value, CultureInfo.InvariantCulture)).ToArray();
			if (values.Length == 0)
			{
				answer.OnRead(new OpcValue[0]);
				return;
			}
			switch ((Alvavio.Opc.Aggregate)AggregateId)
			{
				case Alvavio.Opc.Aggregate.Average: answer.OnRead(new[] { new OpcValue(values.Average(), OpcQuality.Good, startTime) }); break;
				case Alvavio.Opc.Aggregate.Minimum: answer.OnRead(new[] { new OpcValue(values.Min(), OpcQuality.Good, startTime) }); break;
				case Alvavio.Opc.Aggregate.Maximum: answer.OnRead(new[] { new OpcValue(values.Max(), OpcQuality.Good, startTime) }); break;
				default: answer.OnRead(ResultHlp.E_NOTIMPL); break;
			}
		}

		public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer)
		{
			answer.OnRead(ResultHlp.E_NOTIMPL);
			return null;
		}
	}

	/// <summary>
	/// A group whose tags are named by the value written to it, separated by ';'. Its
	/// ChangeTick grows when that list changes.
	/// </summary>
	public class GroupElement : TagElement, IDynamicGroupElement
	{
		string[] names = new string[0];

		public GroupElement(SimulatorDriver driver, IElementOptions options, IItemCallback callback) : base(driver, options, callback)
		{
			ChangeTick = DarkGray.Win32.HighPerformanceTimer.Now;
		}

		public long ChangeTick { get; private set; }

		protected override SimulatedElement CreateChild(string kind, IElementOptions options, IItemCallback callback)
		{
			return kind == "Tag" ? new TagElement(Driver, options, callback) : null;
		}

		public override void Write(object value, IWriteAnswer answer)
		{
			var written = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")
				.Split(';').Select(name => name.Trim()).Where(name => name.Length > 0).Distinct().ToArray();
			if (!written.SequenceEqual(names))
			{
				names = written;
				ChangeTick = DarkGray.Win32.HighPerformanceTimer.Now;
			}
			base.Write(value, answer);
		}

		public string ChildElementsDescription
		{
			get
			{
				var current = names;
				if (current.Length == 0)
					return "";
				var group = new FixedPersistElement
				{
					Kind = Kind,
					DisplayName = Name,
					Elements = current.Select(name => new FixedPersistElement
					{
						Kind = "Tag",
						DisplayName = name,
						PersistProperties = new[]
						{
							new PersistPropertyDescription { Name = "IsDaItem", StandartKind = "IsDaItem", DefaultValue = "true", Type = "System.Boolean" },
							new PersistPropertyDescription { Name = "IsHdaItem", StandartKind = "IsHdaItem", DefaultValue = "true", Type = "System.Boolean" },
							new PersistPropertyDescription { Name = "Unit", OpcId = "100", DefaultValue = "" },
						},
					}).ToArray(),
				};
				using (var writer = new StringWriter())
				{
					new XmlSerializer(typeof(FixedPersistElement)).Serialize(writer, group);
					return writer.ToString();
				}
			}
		}
	}
}
