using AlvaVio.OPC;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Хранит OPC-значения одного тэга
	/// </summary>
	public interface IDataCache
	{
		/// <summary>
		/// Holds only the latest value; setting it replaces the previous one.
		/// </summary>
		OpcValue	Value{get;set;}
	}
}
