/*
 * Reads an XML list of Adapter entries, each naming a type and an assembly, and resolves them to
 * Types. PersistTypes gives the entries in reverse file order, and a missing file gives an empty
 * sequence.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ALVAVIOSystem.Library;

namespace MasterOpc.Processing
{
	[XmlRoot ("Adapters")]
	public class TypeSequence
	{
		[XmlElement ("Adapter")]
		public PersistType[] TypesForXml;
		
		public class PersistType
		{
			[XmlAttribute ("type")]
			public string ClassNameForXml;
			[XmlAttribute ("assembly")]
			public string AssemblyNameForXml;
			[XmlAttribute ("disabled")]
			public bool IsDisabledForXml;
			
			private string AssemblyName {
				get {
					if (StringHlp.IsEmpty (AssemblyNameForXml))
						return null;
					// Only the file name without extension is kept, e.g. a path ending in
					// Drivers.dll becomes Drivers.
					return Path.GetFileNameWithoutExtension (AssemblyNameForXml);
				}
			}
			private string TypeFullName {
				get {
					if (StringHlp.IsEmpty (ClassNameForXml) ||
						StringHlp.IsEmpty (AssemblyName))
						return null;
					return string.Format ("{0}, {1}", ClassNameForXml, AssemblyName);
				}
			}
			[XmlIgnore]
			public Type Type {
				get {
					if (IsDisabledForXml)
						return null;
					if (TypeFullName == null)
						return null;
					// Type.GetType returns null when the type can't be loaded, as does a disabled
					// entry or one missing its type or assembly.
					return Type.GetType (TypeFullName);
				}
			}
		}
		
		[XmlIgnore]
		public PersistType[] PersistTypes {
			get {
				System.Collections.ArrayList types = new System.Collections.ArrayList();
				if (TypesForXml != null)
					types = new System.Collections.ArrayList (TypesForXml);
				types.Reverse();
				return (PersistType[])types.ToArray (typeof(PersistType));
			}
		}
		
		public static TypeSequence Load (string filename)
		{
			if (!File.Exists (filename))
				return new TypeSequence();
			return (TypeSequence)XmlSerialization.Load (typeof(TypeSequence), filename);
		}
	}
}
