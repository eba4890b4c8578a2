using MasterOpc.Engine;

namespace MasterOpc.Processing
{
	/// <summary>
	/// The features of the toolkit, one per core.
	/// </summary>
	public class ToolkitFeatures : IToolkitFeatures
	{
		public ToolkitFeatures(Core core)
		{
		}
	}
}
