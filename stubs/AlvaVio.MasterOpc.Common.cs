// Stand-in for the protocol-driver API (AlvaVio.MasterOpc.Common): the contracts between the
// server core and a protocol driver.
using System;
using System.Collections;
using AlvaVio.OPC;

namespace AlvaVio.MasterOpc.Common
{
	public interface IDriverFactory
	{
		IDescriptionGenerator CreateGenerator();
		IServices Services { get; set; }
		IDriver CreateDriver();
	}

	public interface IDescriptionGenerator
	{
		string Description { get; }
	}

	/// <summary>The services the server gives to a driver.</summary>
	public interface IServices
	{
		ILogging Logger { get; }
	}

	/// <summary>The user journal.</summary>
	public interface ILogging
	{
		void AddMessage(string message);
		void AddFrame(byte[] frame, FrameKind kind, string description);
		void AddFrame(byte[] frame, FrameKind kind);
		bool IsEnableLogging(object category);
	}

	public enum FrameKind
	{
		Send = 0,
		Receive = 1,
	}

	public interface IDriverElement : IServiceProvider
	{
		IDriverElement AddChild(IElementOptions options, IItemCallback callback);
		void RemoveChild(IDriverElement element);
	}

	public interface IDriver : IDriverElement, IDisposable
	{
	}

	public interface IStartableElement
	{
		void Start();
		void Stop();
	}

	public interface IRuntimeElement
	{
		void Read(IReadAnswer answer);
		void Write(object value, IWriteAnswer answer);
		/// <summary>The subscription changed: read IItemCallback.SubscribePeriod again.</summary>
		void OnChange();
	}

	public interface IHistoricRuntimeElement
	{
		void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer answer);
		IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer);
	}

	public interface IDynamicGroupElement
	{
		long ChangeTick { get; }
		/// <summary>One FixedPersistElement in XML whose Elements are the children; "" for none.</summary>
		string ChildElementsDescription { get; }
	}

	public interface IHistoricAdvising
	{
		void Cancel();
	}

	public interface IReadAnswer
	{
		void OnRead(OpcValue value);
		void OnRead(int error);
	}

	public interface IWriteAnswer
	{
		void OnWrite(int error);
	}

	public interface IHistorianReadAnswer
	{
		void OnRead(OpcValue[] values);
		void OnRead(OpcValue[] values, bool isInsufficient);
		void OnRead(int error);
	}

	public interface IHistoricAdviseAnswer
	{
		void OnRead(OpcValue[] values);
		void OnRead(int error);
	}

	public interface IItemCallback
	{
		void OnData(OpcValue value);
		[Obsolete]
		void OnData(OpcValue[] values);
		/// <summary>Zero when no client is subscribed.</summary>
		TimeSpan SubscribePeriod { get; }
	}

	public interface IElementOptions
	{
		IDriverElementCollection References { get; }
		string Kind { get; }
		IPropertyCollection Properties { get; }
		IElementContext Context { get; }
	}

	public interface IElementContext
	{
		string ConfigurationName { get; }
		string ConfigurationId { get; }
	}

	public interface IOptions
	{
	}

	public interface IDriverElementCollection : ICollection
	{
	}

	public interface IPropertyCollection : IEnumerable
	{
		IProperty this[int index] { get; }
		IProperty this[string name] { get; }
		IProperty Find(string name);
	}

	public interface IProperty
	{
		string Name { get; }
		object Value { get; }
	}

	/// <summary>Marks a driver class with the label of the server it is built for.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class DriverLabelAttribute : Attribute
	{
		public DriverLabelAttribute(string label)
		{
			Label = label;
		}

		public string Label { get; }
	}

	/// <summary>An error meant for the user: only its message chain is shown.</summary>
	public class UserException : Exception
	{
		public UserException(string message) : base(message)
		{
		}

		public UserException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
