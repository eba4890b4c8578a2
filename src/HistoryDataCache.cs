/*
 * Keeps historic OpcValues in a list sorted by time. SetValues appends and marks the list
 * unsorted, and sorting waits until a lookup needs it. FindValues returns, as HDA values, the
 * values whose times fall in the inclusive range from start to end.
 */
using System;
using System.Collections;
using DarkGray.Opc.HDA;
using DarkGray.Opc.Hard;
using ALVAVIOSystem.Library;
using AlvaVio.OPC;

namespace MasterOpc.Processing
{
	public class HistoryDataCache : IHistoryDataCache
	{
		private bool sorted = false;
		ArrayList opcValues = new ArrayList ();
		
		public void SetValues(DateTime startTime, DateTime endTime, OpcValue[] values)
		{
			// AddRange throws on a null array.
			opcValues.AddRange(values);
			UpdateSorting ();
		}

		private static IComparer TimeComparer = new OpcValueComparerByTime();
		
		private int FindLastOlderIndex(DateTime time)
		{
			CheckAndSort();
			// Scans from the newest end, so the result is the last index with Time <= time; e.g.
			// times 1,3,5 and time 4 give index 1.
			for (int i = LastIndex; i >= 0; i--)
			{
				if (this[i].Time <= time)
					return i;
			}
			return -1;
		}

		private int FindNextYoungerIndex(DateTime time)
		{
			CheckAndSort();
			for (int i = 0; i <= LastIndex; i++)
			{
				if (this[i].Time >= time)
					return i;
			}
			return -1;
		}
		
		private OpcValue this[int index]
		{
			get
			{
				return (OpcValue)opcValues[index];
			}
		}

		private void UpdateSorting()
		{
			sorted = false;
		}

		private void CheckAndSort()
		{
			if (! sorted)
			{
				opcValues.Sort( TimeComparer); 
				sorted = true;	
			}
		}

		private int LastIndex { get { return opcValues.Count -1;}}

		public OpcHdaValues FindValues (DateTime startTime, DateTime endTime)
		{
			ArrayList values = new ArrayList();
			int count = opcValues.Count;
			if (count > 0)
			{
				int iStart = FindNextYoungerIndex (startTime);
				int iEnd = FindLastOlderIndex(endTime);

				
				// An empty range is possible: with times 1,3,5, start 3.5 and end 4.5 give iStart
				// 2 and iEnd 1, so no values are returned.
				if ((iStart != -1) && (iEnd != -1) && (iStart <= iEnd))
				{
					int length  = iEnd - iStart + 1;
					values = opcValues.GetRange(iStart, length);
				}
			}
			return OpcHdaValuesHlp.OpcValuesToHdaValues (values);
		}

		public OpcValue LastValue 
		{
			get 
			{
				if (opcValues.Count < 1)
					return null;
				return (OpcValue)ArrayHlp.LastElement (opcValues); 
			}
		}
	}
}
