/*
 * Wraps any ICollection into a read-only collection of driver elements, copying its items once.
 */
namespace MasterOpc.Processing
{
	public class DriverElementCollection : System.Collections.ReadOnlyCollectionBase, AlvaVio.MasterOpc.Common.IDriverElementCollection
	{
		public DriverElementCollection(System.Collections.ICollection elements) 
		{
			InnerList.AddRange(elements);
		}
	}
}
