/*
 * Holds one OpcValue that can be set and read, with no history.
 */
using AlvaVio.OPC;

namespace MasterOpc.Processing
{
	public class DataCache : IDataCache
	{
		private OpcValue _Value;
		public OpcValue Value 
		{
			get {
				return _Value; 
			}
			set{
				 _Value = value;
			}
		}
	}
}
