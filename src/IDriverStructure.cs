/*
 * Defines a driver that can be started and stopped, and that turns each scheme element plus its
 * callback into an item adapter.
 */
using AlvaVio.MasterOpc.Common;
using MasterOpc.Configurator;

namespace MasterOpc.Processing
{
  public interface IDriverStructure
  {
    void Start();
    void Stop();
    IDriverItemAdapter RegisterItem(ISchemeElement element, IItemCallback callback);
  }
}
