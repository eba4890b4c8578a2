using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Lets the processing layer reach an item's callback whatever type stands behind it.
	/// </summary>
	public interface ICallbacker
	{
		/// <summary>
		/// Один из интерфейсов обратных вызовов 
		/// IItemCallback, IHistoricItemCallback или IMemberItemCallback
		/// </summary>
		IItemCallback	ItemCallback{get;}
	}
}
