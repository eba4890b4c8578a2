/*
 * Exposes an XML description and returns a driver structure for a scheme root.
 */
using MasterOpc.Configurator;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	public interface IConfigAdapter
	{
		string XmlDescription{get;}
		IDriverStructure GetNewDriver(ISchemeElement root);
	}
}
