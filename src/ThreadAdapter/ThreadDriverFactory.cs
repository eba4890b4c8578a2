/*
 * Wraps a driver factory so that creating drivers and generators and reading or writing its
 * services run on the driver's thread through the driver proxy. Each object it creates is itself
 * wrapped, so later calls on it keep going through the same context.
 */
using AlvaVio.MasterOpc.Common;
using MasterOpc.Engine;


namespace MasterOpc.Processing.ThreadAdapter {
	public class ThreadDriverFactory : IDriverFactory
	{
		private IDriverFactory factory;
		private IThreadContext context;


		private delegate IDriver CreateDriverHandler();
		private delegate IDescriptionGenerator CreateGeneratorHandler();
		private delegate IServices GetServicesHandler(IDriverFactory factory);
		private delegate void SetServicesHandler(IDriverFactory factory, IServices services);
		private IProxy driverProxy;
		
		
		public ThreadDriverFactory(IThreadContext context, IDriverFactory factory)
		{
			this.factory = factory;
			this.context = context;
			driverProxy = context.DriverProxy;
		}

		public IDescriptionGenerator CreateGenerator()
		{
			// The raw generator is created on the driver's thread, then wrapped so that reading
			// its Description also goes back there.
			return new ThreadDescriptionGenerator(context, (IDescriptionGenerator)(driverProxy.Invoke(new CreateGeneratorHandler(factory.CreateGenerator))));
		}


		public IServices Services
		{
			// A property accessor cannot be bound to a delegate directly, so static helpers that
			// take the factory as an argument perform the get and set.
			get { return (IServices)(driverProxy.Invoke(new GetServicesHandler(GetServices), factory)); }
			set { driverProxy.Invoke(new SetServicesHandler(SetServices), factory, value); }
		}
		
		
		private static IServices GetServices(IDriverFactory factory)
		{
			return factory.Services;
		}
		
		
		private static void SetServices(IDriverFactory factory, IServices services)
		{
			factory.Services = services;
		}


		public IDriver CreateDriver()
		{
			return new ThreadDriver(context, (IDriver)driverProxy.Invoke(new CreateDriverHandler(factory.CreateDriver)));
		}

	}
}
