/*
 * Serves one scheme element to OPC clients for both history and live data. Historical reads,
 * advises, writes and current reads go to the adapter that DriverItem looks up in
 * processing.DriverItems2, while attribute reads come from the element's own properties. Live
 * subscriptions are IAdvisor objects that share one DataCache, which OnData fills. OnTimer first
 * reports a changed minimum polling period to the adapter, then ticks each advisor. A client
 * counter removes the item from processing.ProcessingItems once it falls below one.
 */
using System;
using System.Collections;
using DarkGray.Opc.Hard;
using DarkGray.Opc.HDA;
using DarkGray.OpcServer;
using AlvaVio.MasterOpc.Common;
using AlvaVio.OPC;
using ALVAVIOSystem.Library;
using ALVAVIOSystem.Library.Opc;
using MasterOpc.Configurator;
using SoftTech.Diagnostics;


namespace MasterOpc.Processing
{
	/// <summary>
	/// Обработчик историка OPC сервера
	/// </summary>
	public class HdaProcessingItem : IHdaProcessingItem, ICallbacker, IItemCallback, IProcessingItem
	{
		Processing processing;
		ISchemeElement element;


		private IDriverItems DriverItems
		{
			get
			{
				return processing.DriverItems2; 
			}
		}

		IDriverItemAdapter _driverItem;


		public IDriverItemAdapter DriverItem
		{
			get
			{
				// The adapter is looked up again whenever none is held or DriverItems.ChangeTick
				// is above driverItemsChangeTick. FindAdapter never yields null, so the result is
				// at least a NullDriverItem.
				if (_driverItem == null || DriverItems.ChangeTick > driverItemsChangeTick)
				{
					_driverItem = null;
					
					if (_driverItem == null)
					{
						_driverItem = DriverItems.FindAdapter(element);
					}
				}

				return _driverItem;
			}
		}

		long driverItemsChangeTick;

		long subscribePeriod_ChangeTick;


		/// <summary>
		/// One cache shared by every DaAdvisor made in AdviseItem; OnData(OpcValue) writes the
		/// latest value into it.
		/// </summary>
		DataCache DataCache = new DataCache();


		public HdaProcessingItem(Processing processing, ISchemeElement element)
		{
			this.processing = processing;
			this.element = element;
		}


		public IItemCallback ItemCallback 
		{
			get 
			{
				return this;
			}
		}

		#region Advisor Management
		#region Подписки OPC-сервера

		ArrayList Advisors = new ArrayList();

		TimeSpan _subscribePeriod = TimeSpan.Zero;

		/// <summary>
		/// Returns the smallest advisor interval, counting a zero interval as 400 ms: intervals of
		/// 1 s, 0 and 2 s give 400 ms. With no advisors the result stays TimeSpan.MaxValue.
		/// </summary>
		private TimeSpan CalcMinSubscribePeriod()
		{
			TimeSpan minSubscribeTime = TimeSpan.MaxValue;
			
			TimeSpan updateInterval;

			foreach (IAdvisor advisor in Advisors)
			{
				updateInterval = advisor.UpdateInterval;
				
				if (updateInterval == TimeSpan.Zero)
				{
					updateInterval = TimeSpan.FromMilliseconds(400);
				}
				if (updateInterval < minSubscribeTime)
				{
					minSubscribeTime = updateInterval;
				}
			}
			
			return minSubscribeTime;
		}

		private TimeSpan MinSubscribePeriod
		{
			get
			{
				_subscribePeriod = CalcMinSubscribePeriod();
				return _subscribePeriod;
			}
		}
		#endregion

		/// <summary>
		/// Starts at MaxValue, so the first check with any advisor differs and calls OnChange,
		/// while a check with no advisors matches and does nothing.
		/// </summary>
		TimeSpan oldSubscribePeriod = TimeSpan.MaxValue;

		long advises_ChangeTick;

		private void UpdateAdvisesChangeTick()
		{
			advises_ChangeTick = DarkGray.Win32.HighPerformanceTimer.Now;
		}
        #endregion

        /// <summary>
        /// Being static, it is set once for the type and stamps every attribute value of every
        /// item.
        /// </summary>
        static System.DateTime startItemDate = DateTime.UtcNow;


        /// <summary>
        /// Each advise also counts one more client, which Unregister takes back.
        /// </summary>
        public void AdviseItem(IOpcItem item)
		{
			IAdvisor advisor = new DaAdvisor(DataCache, item);
			
			Advisors.Add(advisor);

			AddOpcClient();
			UpdateAdvisesChangeTick();
		}

		/// <summary>
		/// Returns the adapter's IHistoricAdvising, which Unadvise later cancels. A NullDriverItem
		/// returns null, which Unadvise ignores.
		/// </summary>
		public object AdviseRaw(DateTime startTime, TimeSpan updateInterval, IHdaReading reading)
		{
			return DriverItem.Advise(startTime, new AdviseAnswerAdapter(reading));
		}

		public void ReadAtTime(DateTime timeStamp, IHdaReading reading)
		{
			// A point-in-time read is sent as a range whose start and end are both timeStamp.
			DriverItem.Read(timeStamp, timeStamp, new ReadAnswerAdapter(reading));
		}

		public void ReadRaw(DateTime startTime, DateTime endTime, bool bounds, int maxValues, IHdaReading reading)
		{
			DriverItem.Read(startTime, endTime, new ReadAnswerAdapter(reading));
		}

		public bool IsReadable 
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Returns the first property whose description carries an OPC id equal to opcId, or null;
		/// properties without an id are skipped.
		/// </summary>
		private Property FindPropertyByOpcId(OpcProps opcId)
		{
			foreach (Property property in element.Data.Properties)
			{
				if (property.PropertyDescription.OpcId != null && property.PropertyDescription.OpcId == (int)opcId)
				{
					return property;
				}
			}
			return null;
		}

		/// <summary>
		/// DataType and ItemDescription come from the element's OPC item properties, and
		/// DataTypeDescriptionFlag is a constant true. The other ids look up a property, and the
		/// result is null when none matches.
		/// </summary>
		public object GetAttribute(OpcHdaAttributeId attributeId)
		{
			Property prop = null;
			
			switch (attributeId)
			{
				case OpcHdaAttributeId.DataType:
					return OpcHlp.Type2VarType(((ICommonStandartItemProperties)element.SchemerItem.OpcProperties).ValueType);
				case OpcHdaAttributeId.ItemDescription:
					return ((ICommonStandartItemProperties)element.SchemerItem.OpcProperties).Description;
				case OpcHdaAttributeId.HighEUInfo:
					prop = FindPropertyByOpcId(OpcProps.OPC_PROPERTY_HIGH_EU);
					break;
				case OpcHdaAttributeId.LowEUInfo:
					prop = FindPropertyByOpcId(OpcProps.OPC_PROPERTY_LOW_EU);
					break;
				case OpcHdaAttributeId.HighIR:
					prop = FindPropertyByOpcId(OpcProps.OPC_PROPERTY_HIGH_IR);
					break;
				case OpcHdaAttributeId.LowIR:
					prop = FindPropertyByOpcId(OpcProps.OPC_PROPERTY_LOW_IR);
					break;
				case OpcHdaAttributeId.EUInfo:
					prop = FindPropertyByOpcId(OpcProps.OPC_PROPERTY_EU_INFO);
					break;
				case OpcHdaAttributeId.EngineeringUnits:
					prop = FindPropertyByOpcId(OpcProps.OPC_PROPERTY_ENGINEERING_UNITS);
					break;
				case OpcHdaAttributeId.Resolution:
					prop = FindPropertyByOpcId(OpcProps.OPC_PROPERTY_RESOLUTION);
					break;
				case OpcHdaAttributeId.DataTypeTransport:
					prop = FindPropertyByOpcId(OpcProps.OPC_PROPERTY_NATIVE_DATA_TYPE);
					break;
				case OpcHdaAttributeId.DataTypeDescriptionFlag:
					return true;
				default:
					// Any other attribute number is read as an OPC property id with the same
					// number.
					prop = FindPropertyByOpcId((OpcProps)attributeId);
					break;
			}
			
			if (prop != null)
			{
				return prop.Value;
			}
			else
			{
				return null;
			}
		}

		public void ReadAttribute(DateTime startTime, DateTime endTime, int attributeId, IHdaAttributeReading reading)
		{
			OpcHdaAttribute attribute = new OpcHdaAttribute();
			
			attribute.Client = 0;
			attribute.Id = attributeId;

			// A null value leaves Values and TimeStamps unset, but the reading still gets its
			// callback.
			object value = GetAttribute((OpcHdaAttributeId)attributeId);
			if (value != null)
			{
				attribute.Values = new object[]{value};
				// Каждый точке не должна соответствовать определенная метка времени, см. описание ReadAttribute в MS SDK.
				attribute.TimeStamps = new DateTime[]{	startItemDate};
			}

			reading.OnReadAttribute(attribute);
		}


		#region  ICallbacker

		/// <summary>
		/// The array form is rejected outright; only the single-value OnData feeds the cache.
		/// </summary>
		public void OnData(OpcValue[] values)
		{
			throw new NotSupportedException("IItemCallback.OnData(values) больше не поддерживается, должен использоваться интерфейс IHistoricRuntimeElement");
		}

		public TimeSpan SubscribePeriod
		{
			get
			{
				// No advisors means MaxValue, which is reported to callers as zero.
				TimeSpan period = MinSubscribePeriod;

				if (period == TimeSpan.MaxValue)
				{
					period = TimeSpan.Zero;
				}

				return period;
			}
		}

		public void OnData(OpcValue value)
		{
			DataCache.Value = value;
		}

		#endregion


		#region IProcessingItem

		void IProcessingItem.Write(object value, IWriting writing)
		{
			DriverItem.Write(value, new DaWritingAdapter(writing));
		}

		/// <summary>
		/// Drops the first DaAdvisor bound to this OPC item and then gives back one client.
		/// </summary>
		void IProcessingItem.Unregister(IOpcItem item)
		{
			foreach (object o in Advisors)
			{
				DaAdvisor advisor = o as DaAdvisor;
				if (advisor != null && advisor.Item == item)
				{
					Advisors.Remove(advisor);
					// Leaving the loop right after Remove matters: continuing would make the
					// ArrayList enumerator throw because the list changed.
					break;
				}
			}

			Unregister();
		}

		void IProcessingItem.Read(IReading reading)
		{
			DriverItem.Read(new DaReadAnswerAdapter(reading));
		}

		#endregion
		
		
		int _clientsCounter;

		public void AddOpcClient()
		{
			_clientsCounter++;
		}
		
		/// <summary>
		/// A count going from 1 to 0 falls below one, so the item removes itself from
		/// processing.ProcessingItems.
		/// </summary>
		public void Unregister()
		{
			_clientsCounter--;
			
			if (_clientsCounter < 1)
			{
				processing.ProcessingItems.RemoveItem(element);
			}

			UpdateAdvisesChangeTick();
		}

		public void ReadModified(DateTime startTime, DateTime endTime, int maxValues, IHdaReading reading)
		{
			reading.OnRead(new OpcHdaValues(), 0);
		}

		/// <summary>
		/// Null is ignored. Historic advisings are cancelled and the method returns without
		/// touching Advisors or its tick, while other objects are removed from Advisors.
		/// </summary>
		public void Unadvise(object advisor)
		{
			if (advisor == null)
			{
				return;
			}
			
			if (advisor is IHistoricAdvising)
			{
				((IHistoricAdvising)advisor).Cancel();
				return;
			}

			Advisors.Remove(advisor);
			UpdateAdvisesChangeTick();
		}

		/// <summary>
		/// Проверка на необходимость обновить период опроса модуля. В случае необходимости, отправляем модулю команду.
		/// </summary>
		private void CheckAndUpdateSubscribePeriod()
		{
			// MinSubscribePeriod recomputes on each read, so the value stored below is a fresh
			// calculation rather than the one just compared.
			if (oldSubscribePeriod != MinSubscribePeriod)
			{
				DriverItem.OnChange();
				
				TraceHlp.Write("Da-переменная: обновлен период опроса. {0}, '{1}'", SubscribePeriod, element.TreeElement.NameInTree);
				oldSubscribePeriod = MinSubscribePeriod;
			}
		}

		/// <summary>
		/// The period check runs before the advisors tick, so the adapter's OnChange comes first.
		/// </summary>
		public void OnTimer()
		{
			CheckAndUpdateSubscribePeriod();

			foreach(IAdvisor advisor in Advisors)
			{
				advisor.OnTick();
			}
		}
	}
}
