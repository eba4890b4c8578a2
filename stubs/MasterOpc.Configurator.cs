// Stand-in for the configurator's description and persistence model (MasterOpc.Configurator):
// the driver description after AddGroups.xsl, the XML forms of scheme elements, properties
// and element libraries, and the name helpers. The scheme tree itself is in
// MasterOpc.Configurator.Scheme.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace MasterOpc.Configurator
{
	public static class DescriptionNamespace
	{
		/// <summary>The namespace a driver description may declare.</summary>
		public const string Uri = "urn:masteropc:description";
	}

	public interface IElementDescription
	{
		IDescriptionsStorage DescriptionsStorage { get; }
	}

	public interface IDescriptionsStorage
	{
		ITypesStorage Context { get; }
	}

	/// <summary>The element kinds of a description.</summary>
	public interface ITypesStorage
	{
		/// <summary>Null for an unknown kind.</summary>
		ElementDescription FindKind(string kind);
	}

	/// <summary>The driver description as AddGroups.xsl leaves it.</summary>
	[XmlRoot("RootDescription")]
	public class RootDescription : IDescriptionsStorage, ITypesStorage
	{
		[XmlAttribute]
		public string DisplayName;

		public SystemDescription System = new SystemDescription();

		[XmlArrayItem("Aggregate")]
		public AggregateDescription[] Aggregates = new AggregateDescription[0];

		[XmlArrayItem("Kind")]
		public ElementDescription[] Kinds = new ElementDescription[0];

		ITypesStorage IDescriptionsStorage.Context => this;

		public ElementDescription FindKind(string kind)
		{
			return Array.Find(Kinds, description => description.Name == kind);
		}
	}

	public class SystemDescription
	{
		[XmlAttribute]
		public string DriverDisplayName;

		[XmlAttribute]
		public string AboutDialog;
	}

	/// <summary>An HDA aggregate the driver computes.</summary>
	public class AggregateDescription
	{
		[XmlAttribute]
		public int Id;

		[XmlAttribute]
		public string Name;
	}

	/// <summary>An element kind: its properties and the kinds its children may have.</summary>
	public class ElementDescription : IElementDescription
	{
		[XmlAttribute]
		public string Name;

		[XmlAttribute]
		public string DisplayName;

		/// <summary>The type name of an item's value.</summary>
		[XmlAttribute]
		public string ValueType;

		[XmlElement("Child")]
		public ChildDescription[] Children = new ChildDescription[0];

		[XmlElement("Property")]
		public PersistPropertyDescription[] Properties = new PersistPropertyDescription[0];

		[XmlIgnore]
		public RootDescription Root;

		IDescriptionsStorage IElementDescription.DescriptionsStorage => Root;
	}

	public class ChildDescription
	{
		[XmlAttribute]
		public string Kind;
	}

	public static class SaveLoadPersist
	{
		public static RootDescription LoadConfigFromString(string xml)
		{
			RootDescription root;
			using (var reader = new StringReader(xml))
				root = (RootDescription)new XmlSerializer(typeof(RootDescription)).Deserialize(reader);
			foreach (var kind in root.Kinds)
				kind.Root = root;
			return root;
		}
	}

	/// <summary>
	/// A property as a description declares it. StandartKind names the flag the property sets
	/// (IsDaItem, IsHdaItem, IsDaGroup, IsHdaGroup, IsStartable, IsPermanentStarted); IsRuntime
	/// "true" makes it a runtime property; OpcId shows it to OPC clients (100: units).
	/// </summary>
	public class PersistPropertyDescription
	{
		[XmlAttribute]
		public string Name;

		[XmlAttribute]
		public string DisplayName;

		[XmlAttribute]
		public string DefaultValue;

		[XmlAttribute]
		public string IsRuntime;

		[XmlAttribute]
		public string StandartKind;

		[XmlAttribute]
		public string OpcId;

		/// <summary>The type name of the value; string when absent.</summary>
		[XmlAttribute]
		public string Type;
	}

	/// <summary>An element that carries its own property descriptions, such as a dynamic child.</summary>
	public class FixedPersistElement
	{
		[XmlAttribute]
		public string Kind;

		[XmlAttribute]
		public string DisplayName;

		[XmlArrayItem("FixedPersistElement")]
		public FixedPersistElement[] Elements = new FixedPersistElement[0];

		[XmlArrayItem("Property")]
		public PersistPropertyDescription[] PersistProperties = new PersistPropertyDescription[0];
	}

	/// <summary>A scheme element as the scheme file keeps it.</summary>
	[XmlRoot("Element")]
	public class PersistElement
	{
		public PersistElement()
		{
		}

		public PersistElement(PersistElement source)
		{
			Kind = source.Kind;
			Name = source.Name;
			Id = source.Id;
			IsStarted = source.IsStarted;
			PersistProperties = source.PersistProperties;
			Elements = source.Elements;
		}

		[XmlAttribute]
		public string Kind;

		[XmlAttribute]
		public string Name;

		[XmlAttribute]
		public string Id;

		[XmlAttribute]
		public bool IsStarted;

		[XmlElement("Property")]
		public PersistProperty[] PersistProperties { get; set; } = new PersistProperty[0];

		[XmlElement("Element")]
		public PersistElement[] Elements = new PersistElement[0];
	}

	public class PersistProperty
	{
		public PersistProperty()
		{
		}

		public PersistProperty(string name, string value)
		{
			Name = name;
			Value = value;
		}

		[XmlAttribute]
		public string Name;

		[XmlAttribute]
		public string Value;
	}

	public class PropertyDescription
	{
		readonly PersistPropertyDescription persist;

		public PropertyDescription(PersistPropertyDescription persist)
		{
			this.persist = persist;
			Type = new TypeDescription(persist.Type);
			if (!string.IsNullOrEmpty(persist.OpcId))
				OpcId = int.Parse(persist.OpcId, CultureInfo.InvariantCulture);
		}

		public string Name => persist.Name;
		public string DisplayName => persist.DisplayName ?? persist.Name;
		public string StandartKind => persist.StandartKind;
		/// <summary>Null: not shown to OPC clients.</summary>
		public int? OpcId { get; }
		public TypeDescription Type { get; }

		public object DefaultValue => Type.Parse(persist.DefaultValue);
	}

	public class TypeDescription
	{
		public TypeDescription(string typeName)
		{
			ValueType = string.IsNullOrEmpty(typeName) ? typeof(string) : System.Type.GetType(typeName, true);
		}

		public Type ValueType { get; }

		/// <summary>The value of a text, in the invariant culture; null text gives the type's default.</summary>
		public object Parse(string text)
		{
			if (text == null)
				return ValueType.IsValueType ? Activator.CreateInstance(ValueType) : null;
			return Convert.ChangeType(text, ValueType, CultureInfo.InvariantCulture);
		}
	}

	public static class SchemeElementHlp
	{
		/// <summary>The element at the full name below root, root itself for ""; null when absent.</summary>
		public static ISchemeElement GetChildByFullName(ISchemeElement root, string name)
		{
			ISchemeElement current = root;
			if (string.IsNullOrEmpty(name))
				return current;
			foreach (string part in SplitFullName(name))
			{
				ISchemeElement found = null;
				foreach (ISchemeElement child in current.TreeElement.ChildElements)
				{
					if (child.TreeElement.NameInTree == part)
					{
						found = child;
						break;
					}
				}
				if (found == null)
					return null;
				current = found;
			}
			return current;
		}

		public static string[] SplitFullName(string name)
		{
			return name.Split(ALVAVIOSystem.Library.StringHlp.NameSeparator);
		}

		public static string CombineFullName(string parent, string name)
		{
			return ALVAVIOSystem.Library.StringHlp.AddToEnd(parent, name);
		}

		/// <summary>The names from below the root down to the element.</summary>
		public static string GetFullName(this ISchemeElement element)
		{
			if (element.TreeElement.Parent == null)
				return "";
			return CombineFullName(GetFullName(element.TreeElement.Parent), element.TreeElement.NameInTree);
		}

		/// <summary>0 for the root.</summary>
		public static int GetLevel(this ISchemeElement element)
		{
			int level = 0;
			for (var parent = element.TreeElement.Parent; parent != null; parent = parent.TreeElement.Parent)
				level++;
			return level;
		}
	}

	public static class PropertiesHlp
	{
		public static Property FindProperty(IEnumerable properties, string name)
		{
			foreach (Property property in properties)
				if (property.Name == name)
					return property;
			return null;
		}
	}

	/// <summary>Hands scheme properties to a driver.</summary>
	public class PropertyCollectionAdapter : AlvaVio.MasterOpc.Common.IPropertyCollection
	{
		readonly List<AlvaVio.MasterOpc.Common.IProperty> properties = new List<AlvaVio.MasterOpc.Common.IProperty>();

		public PropertyCollectionAdapter(IEnumerable properties)
		{
			foreach (AlvaVio.MasterOpc.Common.IProperty property in properties)
				this.properties.Add(property);
		}

		public AlvaVio.MasterOpc.Common.IProperty this[int index] => properties[index];

		public AlvaVio.MasterOpc.Common.IProperty this[string name]
		{
			get
			{
				var property = Find(name);
				if (property == null)
					throw new KeyNotFoundException(string.Format("Свойство '{0}' не найдено", name));
				return property;
			}
		}

		public AlvaVio.MasterOpc.Common.IProperty Find(string name)
		{
			return properties.Find(property => property.Name == name);
		}

		public IEnumerator GetEnumerator()
		{
			return properties.GetEnumerator();
		}
	}

	public interface ISchemeLibraryManager
	{
		ICollection CustomSchemeLibraryHeaders { get; }
		ICollection DriverSchemeLibraryHeaders { get; }
		ISchemeLibrary FindSchemeLibrary(string libraryName);
	}

	public interface ISchemeLibraryHeader
	{
		string Name { get; }
	}

	public interface ISchemeLibrary
	{
		string Name { get; }
	}

	public class LibraryHeader : ISchemeLibraryHeader
	{
		readonly PersistLibraryHeader persist;

		public LibraryHeader(PersistLibraryHeader persist)
		{
			this.persist = persist;
		}

		public string Name => persist.Name;
	}

	public class SchemeLibrary : ISchemeLibrary
	{
		public SchemeLibrary(PersistLibrary persist)
		{
			Persist = persist;
		}

		public PersistLibrary Persist { get; }
		public string Name => Persist.Name;
	}

	/// <summary>The libraries of a description or of a *.m_opc_lib file.</summary>
	[XmlRoot("Description")]
	public class PersistLibrariesRoot
	{
		[XmlArrayItem("Library")]
		public PersistLibrary[] Libraries;
	}

	[XmlRoot("Description", Namespace = DescriptionNamespace.Uri)]
	public class NamespacedPersistLibrariesRoot : PersistLibrariesRoot
	{
	}

	/// <summary>A library of ready elements to add to a scheme.</summary>
	public class PersistLibrary
	{
		[XmlAttribute]
		public string Name;

		[XmlAttribute]
		public string DisplayName;

		[XmlElement("Element")]
		public PersistElement[] Elements = new PersistElement[0];
	}

	/// <summary>The same file read for the library headers only.</summary>
	[XmlRoot("Description")]
	public class PersistLibraryHeadersRoot
	{
		[XmlArray("Libraries")]
		[XmlArrayItem("Library")]
		public PersistLibraryHeader[] PersistLibraryHeaders;
	}

	[XmlRoot("Description", Namespace = DescriptionNamespace.Uri)]
	public class NamespacedPersistLibraryHeadersRoot : PersistLibraryHeadersRoot
	{
	}

	public class PersistLibraryHeader
	{
		[XmlAttribute]
		public string Name;

		[XmlAttribute]
		public string DisplayName;
	}
}
