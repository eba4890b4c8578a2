/*
 * Read-only record tying a source element to its driver element, parent and adapter.
 */
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	public interface IDriverElementInfo
	{
		object SourceElement{get;}

		IDriverElement DriverElement{get;}
		
		IDriverElement ParentDriverElement{get;}
		
		IDriverItemAdapter Adapter{get;}
	}
}
