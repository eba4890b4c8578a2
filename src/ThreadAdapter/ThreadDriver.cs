/*
 * Forwards driver lifecycle calls (Start, Stop, Dispose) through the driver proxy so they run on
 * the driver's thread, and hands out a thread-routing wrapper for the driver's element service.
 */
using System;
using System.Collections;
using ALVAVIOSystem.Library.Functors;
using MetaTech.Library;
using MasterOpc.Engine;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing.ThreadAdapter
{
	
	///<summary>Переадресует вызов объекта <see cref="IDriver"/> в нужный поток и обратно</summary>
	public class ThreadDriver : IDriver, IDriverElement, IStartableElement, IDisposable, IServiceProvider
	{
		private IThreadContext context;
		private IDriver driver;
		private IProxy driverProxy;

		public ThreadDriver(IThreadContext context, IDriver driver)
		{
			this.context = context;
			driverProxy = context.DriverProxy;
			this.driver = driver;
		}

		public void Start()
		{
			driverProxy.Invoke(new ExecuteFunctor(((IStartableElement)driver).Start));
		}

		public void Stop()
		{
			driverProxy.Invoke(new ExecuteFunctor(((IStartableElement)driver).Stop));
		}

		public IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			// Both child operations always throw here; callers must obtain the IDriverElement
			// service, whose wrapper routes the call to the driver's thread.
			throw new Exception("AddChild должен вызываться через GetService(obj, typeof(IDriverElement)).AddChild,  а не напрямую");
		}

		public void RemoveChild(IDriverElement element)
		{
			throw new Exception("RemoveChild должен вызываться через GetService(obj, typeof(IDriverElement)).RemoveChild,  а не напрямую");
		}
		
		
		public void Dispose()
		{
			// The driver is disposed on its own thread.
			driverProxy.Invoke(new ExecuteFunctor(driver.Dispose));
		}

		private Hashtable services = new Hashtable();

		/// <summary>
		/// Only IDriverElement is supported. The first request wraps the driver's own element
		/// service in a ThreadDriverElement and caches it, so later requests return the same
		/// wrapper. Any other type gets null and is not cached.
		/// </summary>
		public object GetService(Type serviceType)
		{
			if(services.ContainsKey(serviceType))
				return services[serviceType];
				
			if(serviceType == typeof(IDriverElement))
			{
				IDriverElement proxy = new ThreadDriverElement(context, (IDriverElement)ServiceHlp.GetService(driver, typeof(IDriverElement)));
				services[serviceType] = proxy;
				return proxy;
			}
			
			return null;
		}



	}
}
