/*
 * Copies an element's options into a separate options object. From reads the kind and the
 * configuration name and id once, wraps the references and properties through the thread
 * collection types, and makes the result serve as its own context. Because the constructor is
 * protected, From is the way to build one outside subclasses.
 */
namespace MasterOpc.Processing.ThreadAdapter
{
	public class ThreadElementOptions : AlvaVio.MasterOpc.Common.IElementOptions, AlvaVio.MasterOpc.Common.IOptions, AlvaVio.MasterOpc.Common.IElementContext
	{
		private AlvaVio.MasterOpc.Common.IDriverElementCollection _References;

		private string _Kind;

		private AlvaVio.MasterOpc.Common.IPropertyCollection _Properties;

		private string _ConfigurationName;
		private string _ConfigurationId;

		protected ThreadElementOptions()
		{
		}

		public static ThreadElementOptions From(AlvaVio.MasterOpc.Common.IElementOptions options)
		{
			ThreadElementOptions result = new ThreadElementOptions();
			result._References = ThreadDriverElementCollection.From(options.References);
			result._Kind = options.Kind;
			result._Properties = ThreadPropertyCollection.From(options.Properties);
			// Both context values are read at creation, so later changes in the source context are
			// not seen.
			result._ConfigurationName = options.Context.ConfigurationName;
			result._ConfigurationId = options.Context.ConfigurationId;
			return result;
		}

		public AlvaVio.MasterOpc.Common.IDriverElementCollection References
		{
			get { return _References; }
		}

		public string Kind
		{
			get { return _Kind; }
		}

		public AlvaVio.MasterOpc.Common.IPropertyCollection Properties
		{
			get { return _Properties; }
		}


		public AlvaVio.MasterOpc.Common.IElementContext Context
		{
			get { return this; }
		}

		public string ConfigurationName
		{
			get { return _ConfigurationName; }
		}

		public string ConfigurationId
		{
			get { return _ConfigurationId; }
		}
	}
}
