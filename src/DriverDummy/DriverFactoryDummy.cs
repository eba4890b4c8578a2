/*
 * Factory that supplies a description generator but no driver: CreateDriver always throws, and
 * Services ignores sets and reads null.
 */
using System;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing.DriverDummy
{
	public class DriverFactoryDummy : IDriverFactory
	{
		public IDescriptionGenerator CreateGenerator()
		{
			return new DescriptionGeneratorDummy();
		}
		
		public IServices	Services
		{
			get	{ return null;}
			set {}
		}

		public IDriver CreateDriver()
		{
			throw new Exception("Не загружена фабрика протокольного драйвера");
		}
	}
}
