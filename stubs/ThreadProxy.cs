// Stand-in for the per-thread call queues (global IProxy, ThreadProxy) that the driver-thread
// adapter uses: a call made through a thread's proxy runs on that thread.
using System;
using System.Collections.Generic;
using System.Threading;

public interface IProxy
{
	/// <summary>Runs the call on the proxy's thread and waits for its result.</summary>
	object Invoke(Delegate method, params object[] args);
	/// <summary>Queues the call to the proxy's thread without waiting.</summary>
	void AsyncInvoke(Delegate method, params object[] args);
}

public static class ThreadProxy
{
	class Call
	{
		public Delegate Method;
		public object[] Args;
		public object Result;
		public Exception Error;
		public ManualResetEvent Done;
	}

	/// <summary>
	/// The queue of one thread. Its calls run when the thread calls ProcessThisInvokes, or from
	/// the thread's message loop where it has one.
	/// </summary>
	class Proxy : IProxy
	{
		readonly Thread owner = Thread.CurrentThread;
		readonly SynchronizationContext loop = SynchronizationContext.Current;
		readonly Queue<Call> calls = new Queue<Call>();
		public readonly AutoResetEvent Arrived = new AutoResetEvent(false);

		/// <summary>
		/// While it waits, the calling thread runs the calls queued to itself, so that two
		/// threads calling each other do not wait for each other for ever.
		/// </summary>
		public object Invoke(Delegate method, params object[] args)
		{
			if (Thread.CurrentThread == owner)
				return method.DynamicInvoke(args);
			var call = new Call { Method = method, Args = args, Done = new ManualResetEvent(false) };
			Enqueue(call);
			var own = current;
			while (!call.Done.WaitOne(0))
			{
				if (own == null)
					call.Done.WaitOne();
				else if (WaitHandle.WaitAny(new WaitHandle[] { call.Done, own.Arrived }) == 1)
					own.Process(true);
			}
			call.Done.Close();
			if (call.Error != null)
				throw call.Error;
			return call.Result;
		}

		public void AsyncInvoke(Delegate method, params object[] args)
		{
			Enqueue(new Call { Method = method, Args = args });
		}

		void Enqueue(Call call)
		{
			lock (calls)
				calls.Enqueue(call);
			Arrived.Set();
			loop?.Post(delegate { Process(true); }, null);
		}

		/// <summary>Runs the queued calls, or only the first of them.</summary>
		public void Process(bool all)
		{
			while (true)
			{
				Call call;
				lock (calls)
				{
					if (calls.Count == 0)
						return;
					call = calls.Dequeue();
				}
				try
				{
					call.Result = call.Method.DynamicInvoke(call.Args);
				}
				catch (System.Reflection.TargetInvocationException exception)
				{
					call.Error = exception.InnerException;
				}
				catch (Exception exception)
				{
					call.Error = exception;
				}
				if (call.Done != null)
					call.Done.Set();
				else if (call.Error != null)
					SoftTech.Diagnostics.TraceHlp.WriteException(call.Error);
				if (!all)
					return;
			}
		}
	}

	[ThreadStatic]
	static Proxy current;

	/// <summary>The proxy of the calling thread.</summary>
	public static IProxy Create()
	{
		if (current == null)
			current = new Proxy();
		return current;
	}

	/// <summary>Runs the calls queued to the calling thread.</summary>
	public static void ProcessThisInvokes(bool all)
	{
		current?.Process(all);
	}

	/// <summary>Waits until a call arrives for the calling thread, or a moment has passed for its messages.</summary>
	public static void MsgWait()
	{
		if (current == null)
			Thread.Sleep(10);
		else
			current.Arrived.WaitOne(10);
	}
}
