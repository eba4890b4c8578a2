/*
 * Wraps a driver element so that AddChild and RemoveChild run through the thread context's driver
 * proxy. Returned children are wrapped in this same type, and options and callbacks are wrapped
 * before they cross over. GetService hands out wrapped runtime and historic elements.
 */
using System;
using System.Collections;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing.ThreadAdapter
{
	public class ThreadDriverElement : IDriverElement
	{
		IThreadContext context;
		IProxy driverProxy;
		IDriverElement element;
		Hashtable services = new Hashtable();
		
		public ThreadDriverElement (IThreadContext context, IDriverElement element)
		{
			this.context = context;
			this.driverProxy = context.DriverProxy;
			this.element = element;
		}

		public IDriverElement InnerElement { get { return element; } }
		
        public IDriverElement AddChild (IElementOptions options, IItemCallback callback)
        {
            // The inner AddChild runs through the proxy, and its result is wrapped again so the
            // child's calls go through the same context.
            return new ThreadDriverElement (context, (IDriverElement)driverProxy.Invoke (new AddChildHandler (element.AddChild), new object[] {ThreadElementOptions.From (options), new ThreadItemCallback (context, callback)}));
        }

        public void RemoveChild (IDriverElement child)
        {
            // The child must be one returned by this AddChild, or the cast throws
            // InvalidCastException; the unwrapped inner element is what gets removed.
            ThreadDriverElement threadElement = (ThreadDriverElement)child;
            driverProxy.Invoke (new RemoveChildHandler (element.RemoveChild), new object[] {threadElement.InnerElement});
        }
        
		private delegate IDriverElement AddChildHandler (IElementOptions options, IItemCallback callback);
		private delegate void RemoveChildHandler (IDriverElement element);

		#region IServiceProvider Members
		
		/// <summary>
		/// The runtime and historic element wrappers are created once per service type and cached;
		/// other types return null.
		/// </summary>
		public object GetService(System.Type serviceType)
		{
			// When the inner element lacks the service, nothing is cached and the lookup runs
			// again on the next call.
			if (services.ContainsKey (serviceType))
				return services[serviceType];
			if (serviceType == typeof (IRuntimeElement))
			{
				IRuntimeElement rel = ServiceHlp.FindService (element, typeof(IRuntimeElement)) as IRuntimeElement;
				if (rel != null)
				{
					IRuntimeElement runtimeElement = new ThreadRuntimeElement (context, rel);
					services[serviceType] = runtimeElement;
					return runtimeElement;
				}
			}
			// The historic twin is handed on too, wrapped the same way, so HDA reads and advises
			// reach the driver's thread.
			if (serviceType == typeof (IHistoricRuntimeElement))
			{
				IHistoricRuntimeElement historic = ServiceHlp.FindService (element, typeof(IHistoricRuntimeElement)) as IHistoricRuntimeElement;
				if (historic != null)
					return services[serviceType] = new HistoricRuntimeElement (context, historic);
			}
			return null;
		}
		#endregion
	}
}
