/*
 * Callback that discards all data and reports a zero subscribe period; Default is a shared
 * instance.
 */
using System;
using AlvaVio.MasterOpc.Common;
using AlvaVio.OPC;

namespace MasterOpc.Processing
{
	public class NullCallBack : IItemCallback
	{
		public static readonly NullCallBack Default = new NullCallBack();


		public TimeSpan SubscribePeriod
		{
			get
			{
				return TimeSpan.Zero;
			}
		}

		public void OnData(OpcValue value)
		{}

		void	IItemCallback.OnData(OpcValue[] value)
		{}	
	}
}
