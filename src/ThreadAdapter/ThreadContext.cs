/*
 * Groups a toolkit proxy and a driver proxy for a driver's threading context. NullProxy, also
 * defined here, runs each delegate straight away on the calling thread through DynamicInvoke.
 */
using System;
using System.Windows.Forms;
using MasterOpc.Configurator;
using AlvaVio.MasterOpc.Common;
using SoftTech.Diagnostics;

namespace MasterOpc.Processing.ThreadAdapter
{
	/// <summary>
	/// Пример. Создает контекст потоков для драйвера.
	/// </summary>
	public class ThreadContext : IThreadContext
	{
		IProxy _ToolkitProxy;
		IProxy _DriverProxy;
		public ThreadContext(IProxy toolkitProxy, IProxy driverProxy)
		{
			this._ToolkitProxy = toolkitProxy;
			this._DriverProxy = driverProxy;
		}

		#region IThreadContext Members
		public IProxy DriverProxy
		{
			get { return _DriverProxy; }
		}
		public IProxy ToolkitProxy
		{
			get { return _ToolkitProxy; }
		}

		#endregion
	}
}

namespace MasterOpc.Processing.ThreadAdapter
{
	public class NullProxy : IProxy
	{
		public object Invoke(Delegate method, params object[] args)
		{
			return method.DynamicInvoke(args);
		}
		/// <summary>
		/// Despite its name, this runs synchronously and blocks until the delegate returns; any
		/// exception the delegate throws reaches the caller wrapped in a TargetInvocationException.
		/// </summary>
		public void AsyncInvoke(Delegate method, params object[] args)
		{
			method.DynamicInvoke(args);
		}
	}
}
