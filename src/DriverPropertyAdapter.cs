/*
 * Connects a runtime property of a scheme element to a driver element. Reads and writes go to the
 * runtime element set through RuntimeElement, using wrappers that copy a successful value into the
 * property before passing the answer on. Pushed data is copied the same way and then forwarded to
 * the processing item's callback, which is looked up again whenever ProcessingItems reports a
 * newer change tick. Historic read and advise are answered with E_NOTIMPL.
 */
using System;

using AlvaVio.MasterOpc.Common;
using ALVAVIOSystem.Library;
using ALVAVIOSystem.Library.Endian;
using ALVAVIOSystem.Library.Functors;
using ALVAVIOSystem.Library.MetaData;

using AlvaVio.OPC;
using MasterOpc.Configurator;

namespace MasterOpc.Processing
{
	public class DriverPropertyAdapter : IDriverItemAdapter, IItemCallback
	{
		public class PropertyWriting : IWriteAnswer
		{
			private object value;
			private DriverPropertyAdapter adapter;
			private IWriteAnswer answer;

			public PropertyWriting(DriverPropertyAdapter adapter, IWriteAnswer answer, object value)
			{
				this.adapter = adapter;
				this.answer = answer;
				this.value = value;
			}
			/// <summary>
			/// The property is updated only when the write reports S_OK; the original answer gets
			/// the error code in every case.
			/// </summary>
			public void OnWrite(int error)
			{
				if (error == ResultHlp.S_OK)
					adapter.property.Value = value;
				answer.OnWrite(error);
			}
		}

		public class PropertyReading :  IReadAnswer
		{
			private DriverPropertyAdapter adapter;
			private IReadAnswer answer;
			public PropertyReading(DriverPropertyAdapter adapter, IReadAnswer answer)
			{
				this.adapter = adapter;
				this.answer = answer;
			}
			public void OnRead(OpcValue value)
			{
				adapter.property.Value = value.Value;
				answer.OnRead(value);
			}

			/// <summary>
			/// An error leaves the property value as it was.
			/// </summary>
			void IReadAnswer.OnRead(int error)
			{
				answer.OnRead(error);
			}
		}

		IRuntimeElement item;
		public IRuntimeElement RuntimeElement
		{
			get { return item; }
			set { item = value; }
		}

		private IRuntimeProperty property;

		ProcessingItems procItems;
		private IItemCallback _innerCallback;
		private long procItemsChangeTick;

		public DriverPropertyAdapter(ProcessingItems procItems, IRuntimeProperty property)
		{
			this.procItems = procItems;
			this.property = property;
		}

		public void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer reading)
		{
			reading.OnRead(ResultHlp.E_NOTIMPL);
		}

		public IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer reading)
		{
			reading.OnRead(ResultHlp.E_NOTIMPL);
			return null;
		}

		/// <summary>
		/// RuntimeElement must be set before Read, Write or OnChange, since all three call through
		/// it.
		/// </summary>
		public void Read(IReadAnswer reading)
		{
			item.Read(new PropertyReading(this, reading));
		}

		public void Write(object value, IWriteAnswer writing)
		{
			item.Write(value, new PropertyWriting(this, writing, value));
		}

		public void OnChange()
		{
			item.OnChange();
		}

		public void OnData(OpcValue value)
		{
			// Сразу записываем, чтобы не зависеть от ошибочных реализаций "верхнего" драйвера 
			// на неверное определение параметра AlvaVio.MasterOpc.Common.IRuntimePropertiesCallback.OnRuntimeProperties
			// (собственно, при синхронной установке атрибутов они и не нужны в колбеке)
			property.Value = value.Value;
			InnerCallback.OnData(value);
		}


		#region IItemCallback Members

		void IItemCallback.OnData(OpcValue[] values)
		{
			throw new NotSupportedException("IItemCallback.OnData(values) больше не поддерживается, используется интерфейс IHistoricRuntimeElement");
		}

		public TimeSpan SubscribePeriod
		{
			get { return InnerCallback.SubscribePeriod; }
		}

		private IRuntimeProperty key
		{
			get { return property; }
		}

		public virtual IItemCallback InnerCallback
		{
			get 
			{
				// The cached callback is refreshed when none is cached yet or when the processing
				// items changed since the last lookup; the tick is saved before Find, so one
				// lookup serves until the next change.
				if (_innerCallback == null || procItems.ChangeTick > procItemsChangeTick)
				{
					procItemsChangeTick = procItems.ChangeTick;
					_innerCallback = procItems.Find(key).ItemCallback;
				}
				return _innerCallback;
			}
		}

		#endregion
	}
}
