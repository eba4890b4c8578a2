/*
 * Maps scheme elements to driver item adapters. Assigning Table stamps ChangeTick, and Find
 * returns a new NullDriverItem for unknown elements.
 */
using DarkGray.Win32;
using MasterOpc.Configurator;
using System.Collections;

namespace MasterOpc.Processing
{
	public class DriverItems
	{
		long changeTick;
		
		Hashtable driverItems = new Hashtable();
		
		public IDriverItemAdapter Find(ISchemeElement element)
		{
			if (driverItems.ContainsKey(element))
			{
				return (IDriverItemAdapter)driverItems[element];
			}

			return new NullDriverItem();
		}

		public long ChangeTick
		{
			get { return changeTick; }
		}


		public Hashtable Table
		{
			set
			{
				driverItems = value;
				changeTick = HighPerformanceTimer.Now;
			}
		}
	}
}
