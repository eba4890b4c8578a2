/*
 * Maps scheme elements to dynamic driver item adapters; unlike DriverItems, Find returns null for
 * unknown elements.
 */
using System.Collections.Generic;
using DarkGray.Win32;
using MasterOpc.Configurator;

namespace MasterOpc.Processing
{
	public class DynamicDriverItems
	{
		long changeTick;
		
		Dictionary<object, DynamicDriverItemAdapter> driverItems = new Dictionary<object, DynamicDriverItemAdapter>();
		
		public DynamicDriverItemAdapter Find(ISchemeElement element)
		{
			if (driverItems.ContainsKey(element))
			{
				return driverItems[element];
			}

			return null;
		}

		public long ChangeTick
		{
			get { return changeTick; }
		}


		/// <summary>
		/// Changes made through the returned dictionary leave ChangeTick alone; only assigning
		/// Table moves it.
		/// </summary>
		public Dictionary<object, DynamicDriverItemAdapter> Table
		{
			get
			{
				return driverItems;
			}
			set
			{
				driverItems = value;
				changeTick = HighPerformanceTimer.Now;
			}
		}
	}
}
