/*
 * Registry of driver elements for Processing, keyed by source element in a Hashtable of
 * DriverElementInfo records. Add and Remove stamp ChangeTick with HighPerformanceTimer, so holders
 * such as HdaProcessingItem can tell that the table changed. FindAdapter resolves an element to
 * its adapter and falls back to NullDriverItem, and Driver reads the runtime driver from
 * processing on each call.
 */
using System.Collections;
using DarkGray.Win32;
using AlvaVio.MasterOpc.Common;
using MasterOpc.Configurator;

namespace MasterOpc.Processing
{
	public class DriverItems2 : IDriverItems
	{
		#region DriverElementInfo

		/// <summary>
		/// Read-only record: all four values are set once in the constructor.
		/// </summary>
		class DriverElementInfo : IDriverElementInfo
		{
			public DriverElementInfo(object sourceElement, IDriverElement driverElement, IDriverElement parentDriverElement, IDriverItemAdapter adapter)
			{
				this.sourceElement = sourceElement;
				this.driverElement = driverElement;
				this.parentDriverElement = parentDriverElement;
				this.adapter = adapter;
			}

			object sourceElement;

			public object SourceElement
			{
				get { return sourceElement; }
			}

			IDriverElement driverElement;
			
			public IDriverElement DriverElement
			{
				get { return driverElement; }
			}

			IDriverElement parentDriverElement;
			
			public IDriverElement ParentDriverElement
			{
				get { return parentDriverElement; }
			}

			IDriverItemAdapter adapter;
			
			public IDriverItemAdapter Adapter
			{
				get { return adapter; }
			}
		}

		#endregion
		
		public DriverItems2(Processing processing)
		{
			this.processing = processing;
		}

		Processing processing;
		
		#region IDriverItems Members

		public ICollection All
		{
			get
			{
				return items.Values;
			}
		}

		/// <summary>
		/// Starting at 1 rather than 0 means a reader still holding 0 sees a change before any Add.
		/// </summary>
		long _ChangeTick = 1;

		public long ChangeTick
		{
			get
			{
				return _ChangeTick;
			}
		}

		Hashtable items = new Hashtable();
		
		public IDriverElementInfo Add(object sourceElement, IDriverElement driverElement, IDriverElement parentDriverElement, IDriverItemAdapter adapter)
		{
			IDriverElementInfo info = new DriverElementInfo(sourceElement, driverElement, parentDriverElement, adapter);
			
			
			// Assigning through the indexer replaces any entry for the same source element, so a
			// repeated Add overwrites the first one; a null key throws.
			items[sourceElement] = info;

			_ChangeTick = HighPerformanceTimer.Now;

			return info;
		}
		
		public void Remove(object sourceElement)
		{
			items.Remove(sourceElement);	
			// The tick moves even when sourceElement was not present.
			_ChangeTick = HighPerformanceTimer.Now;
		}
		
		public IDriverElementInfo Find(object sourceElement)
		{
			// Null when the element is unknown.
			return (IDriverElementInfo)items[sourceElement];
		}

		/// <summary>
		/// Never returns null; unknown elements get a NullDriverItem.
		/// </summary>
		public IDriverItemAdapter FindAdapter(ISchemeElement element)
		{
			IDriverElementInfo info = Find(element);

			if (info != null)
			{
				return info.Adapter;
			}

			return new NullDriverItem();
		}


		public IDriver Driver
		{
			get	{ return processing.RuntimeDriver; }
		}
		#endregion
	}
}
