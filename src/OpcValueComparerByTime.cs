/*
 * Orders objects by timestamp for ArrayList sorting and accepts either an OpcValue (by its Time)
 * or a DateTime on each side, so a value can be compared with a bare time.
 */
using System;
using System.Collections;
using AlvaVio.OPC;

namespace MasterOpc.Processing
{
	[Obsolete ("вынести в alvavio.opc и брать оттуда")]
	public class OpcValueComparerByTime : IComparer
	{
		public OpcValueComparerByTime()
		{}
		private DateTime ObjectToDateTime (object o)
		{
			if (o == null)
				throw new ArgumentNullException ("o", "Объект не должен быть null");
			if (o is OpcValue)
			{
				OpcValue value = (OpcValue)o;
				return value.Time;
			}
			if (o is DateTime)
				return (DateTime) o;
			// Any other type throws ArgumentException, and null throws ArgumentNullException, so a
			// list holding nulls cannot be sorted.
			throw new ArgumentException (string.Format ("Аргумент должен быть типа {0} или {1}, а он {2}", "OpcValue", "DateTime", o.GetType().ToString()));
		}
		public int Compare(object x, object y)
		{
			DateTime dx = ObjectToDateTime (x);
			DateTime dy = ObjectToDateTime (y);
			
			return dx.CompareTo (dy);
		}
	}
}
