/*
 * Declares a thread context that exposes two proxies, one for the driver and one for the toolkit.
 */
namespace MasterOpc.Processing.ThreadAdapter
{
  public interface IThreadContext
  {
    global::IProxy DriverProxy { get; }
    global::IProxy ToolkitProxy { get; }
  }
}
