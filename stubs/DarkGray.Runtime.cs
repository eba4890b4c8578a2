// Stand-in for the OPC server toolkit's timer and runtime licence (DarkGray.Win32,
// DarkGray.Working).
using System.Diagnostics;
using System.Threading;

namespace DarkGray.Win32
{
	public static class HighPerformanceTimer
	{
		static long last;

		/// <summary>The current tick: strictly increasing over the process's life.</summary>
		public static long Now
		{
			get
			{
				long now = Stopwatch.GetTimestamp();
				while (true)
				{
					long previous = Interlocked.Read(ref last);
					long next = now > previous ? now : previous + 1;
					if (Interlocked.CompareExchange(ref last, next, previous) == previous)
						return next;
				}
			}
		}
	}
}

namespace DarkGray.Working
{
	/// <summary>
	/// The toolkit's runtime licence: true only while a protection key is present. This
	/// stand-in has no key, so it answers false; only a test sets it.
	/// </summary>
	public static class Runtime
	{
		public static bool RuntimeMode { get; set; }
	}
}
