/*
 * Gives per-variable access to the protocol driver: historical range reads and advising, current
 * reads and writes, all answered through callback objects. It also has OnChange, which
 * HdaProcessingItem calls when its polling period changes.
 */
using System;
using AlvaVio.MasterOpc.Common;
using MasterOpc.Configurator;
using Alvavio.Opc;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Адаптер, предоставляющий интерфейсы протокольного драйвера для переменной
	/// </summary>
	public interface IDriverItemAdapter
	{
		void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer reading);

		IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer reading);
		
		void Read(IReadAnswer reading);

		void Write(object value, IWriteAnswer writing);

		void OnChange();
	}
}
