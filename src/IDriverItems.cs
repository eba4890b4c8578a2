/*
 * Registry of driver elements keyed by source element. ChangeTick lets holders notice Add and
 * Remove, and FindAdapter resolves an element straight to its adapter.
 */
namespace MasterOpc.Processing
{
	public interface IDriverItems
	{
		System.Collections.ICollection All{get;}
		
		IDriverElementInfo Add(object sourceElement, AlvaVio.MasterOpc.Common.IDriverElement driverElement, AlvaVio.MasterOpc.Common.IDriverElement parentDriverElement, IDriverItemAdapter adapter);
		void Remove(object sourceElement);
		IDriverElementInfo Find(object sourceElement);

		long ChangeTick{get;}

		IDriverItemAdapter FindAdapter(MasterOpc.Configurator.ISchemeElement element);
		AlvaVio.MasterOpc.Common.IDriver Driver{get;}
	}
}
