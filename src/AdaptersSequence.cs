/*
 * Builds a chain of driver factories from the type list in Adapters.xml, which sits in the
 * directory of the executing assembly. CreateSequence makes a fresh instance, and its TypeSequence
 * property loads the list lazily on first use. GetFirstDriverFactory then walks the list in order
 * and wraps the current factory in each loaded type. It returns the outermost wrapper, or the
 * caller's factory untouched if anything in the walk throws.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

using System.Reflection;
using System.IO;
using MasterOpc.Processing;
using SoftTech.Diagnostics;
using AlvaVio.MasterOpc.Common;

namespace MasterOpc.Processing
{
	public class AdaptersSequence
	{
		private const string fileName = "Adapters.xml";

		/// <summary>
		/// Protected, so instances come only from CreateSequence or from a subclass.
		/// </summary>
		protected AdaptersSequence()
		{
		}

		public static IDriverFactory CreateSequence(IDriverFactory sourceDriverFactory)
		{			
			return new AdaptersSequence().GetFirstDriverFactory(sourceDriverFactory);
		}

		protected IDriverFactory GetFirstDriverFactory(IDriverFactory sourceDriverFactory)
		{
			IDriverFactory currentFactory = sourceDriverFactory;
			try
			{
				foreach (TypeSequence.PersistType type in PersistTypes)
				{
					if (type.IsDisabledForXml)
						continue;

					Type loadedType = type.Type;
					if (loadedType == null)
						System.Diagnostics.Trace.WriteLine(String.Format("Не загрузился тип '{0}' из '{1}'", type.ClassNameForXml, type.AssemblyNameForXml));
					else
					{
						// Each type needs a constructor that takes one IDriverFactory; with
						// entries A then B the result is B(A(source)).
						currentFactory = (IDriverFactory)Activator.CreateInstance(loadedType, new object[]{currentFactory});
					}
				}
				return currentFactory;
			}
			catch (Exception exc)
			{
				TraceHlp.WriteException(exc);
			}
			return sourceDriverFactory;
		}

		private TypeSequence _typeSequence;
		protected TypeSequence TypeSequence
		{
			get
			{
				if (_typeSequence == null)
					_typeSequence = MasterOpc.Processing.TypeSequence.Load(FileName);
				return _typeSequence;
			}
		}

		private TypeSequence.PersistType[] PersistTypes
		{
			get { return TypeSequence.PersistTypes; }
		}


		protected virtual string FileName
		{
			get
			{
				return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), fileName);
			}
		}

	}
}
