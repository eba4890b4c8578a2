/*
 * Supplies a driver description that is read once from an embedded resource and cached in
 * _description.
 */
using AlvaVio.MasterOpc.Common;
using System.IO;
using DarkGray.Working;
using System.Reflection;

namespace MasterOpc.Processing.DriverDummy
{
	public class DescriptionGeneratorDummy : IDescriptionGenerator
	{
		string _description;

		public string Description
		{
			get 
			{
				if (_description == null)
				{
					// The Type overload looks for config.xml under this class's namespace; a
					// missing resource yields a null stream.
					using(Stream stream = Assembly.GetAssembly(typeof(DescriptionGeneratorDummy)).GetManifestResourceStream(typeof(DescriptionGeneratorDummy), "config.xml"))
					using(StreamReader sr = new StreamReader(stream))
					{
						_description = sr.ReadToEnd();
					}
				}

				return _description;
			}
		}
	}
}
