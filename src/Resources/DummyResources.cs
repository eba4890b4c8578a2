/*
 * Empty class with no state or behavior beyond a parameterless constructor.
 */
namespace MasterOpc.Processing.Resources
{
	public class DummyResources
	{
		public DummyResources()
		{
		}
	}
}
