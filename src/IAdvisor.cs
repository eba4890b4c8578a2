/*
 * A subscription ticked by HdaProcessingItem.OnTimer; its UpdateInterval sets the polling period.
 */
using System;
using Alvavio.Opc;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	public interface IAdvisor
	{
		void OnTick();
		
		TimeSpan UpdateInterval{get;}
	}
}
