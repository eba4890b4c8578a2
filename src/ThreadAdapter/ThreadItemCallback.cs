/*
 * Wraps an IItemCallback so that its calls run through the toolkit proxy of a thread context. Data
 * pushes are queued with AsyncInvoke and return at once, while SubscribePeriod blocks on Invoke
 * until the wrapped callback answers. The proxy is read from the context once, in the constructor.
 */
using System;
using AlvaVio.MasterOpc.Common;
using AlvaVio.OPC;

namespace MasterOpc.Processing.ThreadAdapter
{
	public class ThreadItemCallback : IItemCallback
	{
		IThreadContext context;
		
		IProxy toolkitProxy;

		IItemCallback callback;

		public ThreadItemCallback(IThreadContext context, IItemCallback callback)
		{
			this.context = context;
			this.toolkitProxy = context.ToolkitProxy;
            this.callback = callback;
		}

		public void OnData(OpcValue value)
		{
           	toolkitProxy.AsyncInvoke(new OnDataHandler(callback.OnData), value);
		}

		void IItemCallback.OnData(OpcValue[] values)
		{
           	// The array is wrapped in an argument list of its own so it is passed as one
           	// argument, not spread into several.
           	toolkitProxy.AsyncInvoke(new OnObsoleteDataHandler(callback.OnData), new object[]{values});    
		}

		public TimeSpan SubscribePeriod
		{
			get	
			{ 
				// The static helper receives the callback as its argument, and the boxed TimeSpan
				// returned by Invoke is unboxed here.
				return (TimeSpan)
                    toolkitProxy.Invoke(
                        new GetSubscribePeriodHandler(GetSubscribePeriod), 
                        callback
                        ); 
			}
		}

        /// <summary>
        /// Being static, the delegate holds no reference to this wrapper.
        /// </summary>
        static TimeSpan GetSubscribePeriod(IItemCallback callback)
        {
            return callback.SubscribePeriod;
        }


		delegate void OnObsoleteDataHandler(OpcValue[] values);
		delegate void OnDataHandler(OpcValue value);

		delegate TimeSpan GetSubscribePeriodHandler(IItemCallback callback);
	}
}
