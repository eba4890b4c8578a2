/*
 * Exposes NullCallBack.Default as its item callback and holds nothing else.
 */
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	public class NullProcessingItem : ICallbacker
	{
		private IItemCallback callback = NullCallBack.Default;
		public IItemCallback ItemCallback { get { return callback; } }
	}
}
