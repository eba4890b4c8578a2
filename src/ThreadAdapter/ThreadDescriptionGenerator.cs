/*
 * Exposes a description generator whose Description is read on the driver's thread through the
 * driver proxy.
 */
using AlvaVio.MasterOpc.Common;


namespace MasterOpc.Processing.ThreadAdapter
{
	public class ThreadDescriptionGenerator : IDescriptionGenerator
	{
		private IDescriptionGenerator generator;
		private IProxy driverProxy;

		public ThreadDescriptionGenerator(IThreadContext context, IDescriptionGenerator generator)
		{
			this.generator = generator;
			driverProxy = context.DriverProxy;
		}

		public string Description
		{
			// The generator travels as the proxy call's argument, and the string the handler
			// returns is cast back.
			get { return (string)(driverProxy.Invoke(new GetDescriptionHandler(GetDescription), generator)); }
		}

		private string GetDescription(IDescriptionGenerator generator)
		{
			return generator.Description;
		}

		private delegate string GetDescriptionHandler(IDescriptionGenerator generator);

	}
}
