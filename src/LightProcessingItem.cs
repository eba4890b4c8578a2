/*
 * Connects an OPC server item to a driver element. MakeItem registers the item as a child callback
 * of a parent element, and DA and HDA reads, writes and advises are sent through adapters to the
 * runtime or historic interface that this child implements. If the interface is missing, the
 * request fails at once through its callback. Values pushed to OnData go out to every advised OPC
 * item, and SubscribePeriod reports the shortest period those items ask for.
 */
using System;
using System.Collections.Generic;
using DarkGray.Opc.Hard;
using DarkGray.OpcServer;
using AlvaVio.OPC;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	
	public class LightProcessingItem : IHdaProcessingItem, IProcessingItem, IItemCallback
	{
		private string MeasuringUnit;
		
		private List<IOpcItem> advisers = new List<IOpcItem>();	
		
    	private IDriverElement _DriverElement;
    	
    	protected LightProcessingItem(string measuringUnit)
    	{
    		MeasuringUnit = measuringUnit;
    	}

        public static LightProcessingItem MakeItem(IDriverElement parent, IElementOptions elementOptions, string measuringUnit)
        {
            LightProcessingItem item = new LightProcessingItem (measuringUnit);
        	// The item is registered as the new child's IItemCallback, and the returned child
        	// element is where reads, writes and advises are sent.
        	item._DriverElement = parent.AddChild (elementOptions, item);
            return item;
        }
        
		#region IHdaProcessingItem
        public IDriverElement DriverElement { get { return _DriverElement; }}
        
		private IRuntimeElement RuntimeDriverElement 
		{ 
			get 
			{ 
				// An 'as' cast, so this is null when the element is unset or lacks the interface;
				// every caller treats null as failure.
				return DriverElement as IRuntimeElement;
			}
		}
		
		private IHistoricRuntimeElement HistoryRuntimeDriverElement { get { return DriverElement as IHistoricRuntimeElement;}}
		
		public void Unregister() {}
		
		public bool IsReadable { get { return true; }}

		public void ReadRaw(DateTime startTime, DateTime endTime, bool bounds, int maxValues, IHdaReading reading)
		{
			IHistoricRuntimeElement historian = HistoryRuntimeDriverElement;
			if (historian == null)
			{
				reading.OnRead (new OpcHdaValues(), (int)OpcRcw.Da.ResultID.E_FAIL);
				return;
			}
				
			historian.Read (startTime, endTime, new ReadAnswerAdapter (reading));
		}

		public void ReadAtTime(DateTime timeStamp, IHdaReading reading)
		{
			IHistoricRuntimeElement historian = HistoryRuntimeDriverElement;
			if (historian == null)
			{
				reading.OnRead (new OpcHdaValues(), (int)OpcRcw.Da.ResultID.E_FAIL);
				return;
			}
				
			// A read at one moment is sent as a range whose start and end are both timeStamp.
			historian.Read (timeStamp, timeStamp, new ReadAnswerAdapter (reading));
		}

		public void ReadAttribute(DateTime startTime, DateTime endTime, int attributeId, IHdaAttributeReading reading)
		{
			OpcHdaAttribute attribute = new OpcHdaAttribute();
			attribute.Client = 0;
			attribute.Id = attributeId;

			// The int is cast straight to the enum, so any id other than engineering units gives
			// null.
			object value = GetAttribute ((DarkGray.Opc.HDA.OpcHdaAttributeId) attributeId);
			// With no value, the attribute is returned with only Client and Id set.
			if (value != null)
			{
				attribute.Values = new object[] {value };
				attribute.TimeStamps = new DateTime[]{startTime};
			}
			reading.OnReadAttribute(attribute);
		}
		
		public object GetAttribute(DarkGray.Opc.HDA.OpcHdaAttributeId attributeId)
		{
			switch (attributeId)
			{
				case DarkGray.Opc.HDA.OpcHdaAttributeId.OPCHDA_ENG_UNITS:
					return MeasuringUnit;
			}
			return null;
		}

		public object AdviseRaw(DateTime startTime, TimeSpan updateInterval, IHdaReading reading)
		{
			IHistoricRuntimeElement historian = HistoryRuntimeDriverElement;
			if (historian == null)
			{
				reading.OnRead (new OpcHdaValues(), (int)OpcRcw.Da.ResultID.E_FAIL);
				return null;
			}
				
			// The returned advising handle is what the caller later passes back to Unadvise.
			return historian.Advise (startTime, new AdviseAnswerAdapter (reading));
		}

		public void Unadvise(object adviseReturned)
		{
			if (adviseReturned == null)
				return;
			if (adviseReturned is IHistoricAdvising)
				((IHistoricAdvising)adviseReturned).Cancel();
		}
		
		#endregion
		public void ReadModified(DateTime startTime, DateTime endTime, int maxValues, IHdaReading reading)
		{
			// Modified reads do not reach the driver: the call always succeeds with an empty value
			// set.
			reading.OnRead (new OpcHdaValues(), 0);
		}
		
		#region IProcessingItem
		
		public void Read(IReading reading)
		{
			IRuntimeElement rde = RuntimeDriverElement;
			if (rde == null)
			{
				// DA reads report a Bad-quality value rather than an error code.
				reading.OnRead (new OpcValue (OpcQuality.Bad));
				return;
			}
			rde.Read (new DaReadAnswerAdapter (reading));
		}
		
        public void Write(object value, IWriting writing)
		{
			IRuntimeElement rde = RuntimeDriverElement;
			if (rde == null)
			{
				writing.OnWrite ((int)OpcRcw.Da.ResultID.E_FAIL);
				return;
			}
			rde.Write (value, new DaWritingAdapter(writing));
		}

        public void Unregister(IOpcItem item)
        {
       		advisers.Remove (item);
		}
        #endregion

		public void AdviseItem (IOpcItem item)
		{
			advisers.Add (item);
		}
		public void OnData(OpcValue value)
		{
			foreach (IOpcItem item in advisers)
				item.OnData (value);
		}
        [Obsolete]
		public void OnData(OpcValue[] values)
		{
		}
		
		public TimeSpan SubscribePeriod
		{
			get 
			{
				TimeSpan span = MinSubscribePeriod;
				// MaxValue means no advisors are registered, and it is reported as zero.
				if (span == TimeSpan.MaxValue)
					span = TimeSpan.Zero;
				return span;
			} 
		}
		
		private TimeSpan MinSubscribePeriod
		{
			get
			{
				return CalcMinSubscribePeriod();
			}
		}

		private TimeSpan CalcMinSubscribePeriod()
		{
			TimeSpan minSubscribePeriod = TimeSpan.MaxValue;
			TimeSpan subscribePeriod;
			foreach (IOpcItem item in advisers)
			{
				subscribePeriod = item.SubscribePeriod;
				// An advisor asking for zero counts as 400 ms; e.g. periods of 0 and 1 s give 400
				// ms.
				if (subscribePeriod == TimeSpan.Zero)
					subscribePeriod = TimeSpan.FromMilliseconds (400);
				if (subscribePeriod < minSubscribePeriod)
					minSubscribePeriod = subscribePeriod;
			}
			return minSubscribePeriod;
		}
	}
}
