// Stand-in for the configurator's scheme (MasterOpc.Configurator): the user's tree of
// channels, devices and tags, loaded from the scheme file that the configuration names and
// typed by the driver description.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ALVAVIOSystem.Library;

namespace MasterOpc.Configurator
{
	public interface ISchemer
	{
		/// <summary>A new object after every load.</summary>
		ISchemeElement Root { get; }
	}

	public interface ISchemeElement
	{
		ITreeElement TreeElement { get; }
		ISchemeElementData Data { get; }
		ISchemerItem SchemerItem { get; }
		ISchemeElementServices Services { get; }
		ITreeServices TreeServices { get; }
	}

	public interface ITreeElement
	{
		string NameInTree { get; }
		/// <summary>Of ISchemeElement.</summary>
		IEnumerable ChildElements { get; }
		/// <summary>Null at the root.</summary>
		ISchemeElement Parent { get; }
	}

	public interface ISchemeElementData
	{
		string Id { get; }
		string Kind { get; }
		bool IsDaItem { get; }
		bool IsDaGroup { get; }
		bool IsHdaItem { get; }
		bool IsHdaGroup { get; }
		bool IsStartable { get; }
		bool IsPermanentStarted { get; }
		/// <summary>Of Property.</summary>
		IEnumerable Properties { get; }
		/// <summary>Of IRuntimeProperty.</summary>
		IEnumerable RuntimeProperties { get; }
		/// <summary>Null when the description has no such kind.</summary>
		IElementDescription Description { get; }
		/// <summary>Whether the element runs while runtime is on.</summary>
		bool IsStarted { get; set; }
	}

	public interface ISchemerItem
	{
		/// <summary>A DarkGray.OpcServer.ICommonStandartItemProperties.</summary>
		object OpcProperties { get; }
	}

	public interface ISchemeElementServices
	{
		/// <summary>The element and its subtree as the scheme file keeps them.</summary>
		PersistElement PersistElement { get; }
	}

	public interface ITreeServices
	{
		ISchemeElement Root { get; }
	}

	/// <summary>Scheme elements added at run time.</summary>
	public interface IElementCollection : IEnumerable
	{
	}

	/// <summary>A property whose value comes from the running driver.</summary>
	public interface IRuntimeProperty
	{
		string Name { get; }
		object Value { get; set; }
	}

	public class Property : DarkGray.OpcServer.IProperty, AlvaVio.MasterOpc.Common.IProperty
	{
		readonly ChangeTickKeeper keeper;
		object value;

		internal Property(PropertyDescription description, object value, ChangeTickKeeper keeper)
		{
			PropertyDescription = description;
			this.value = value;
			this.keeper = keeper;
		}

		public string Name => PropertyDescription.Name;
		public PropertyDescription PropertyDescription { get; }

		public object Value
		{
			get { return value; }
			set
			{
				this.value = value;
				keeper.Update(string.Format("Изменено свойство '{0}'", Name));
			}
		}
	}

	class RuntimeProperty : IRuntimeProperty
	{
		public RuntimeProperty(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public object Value { get; set; }
	}

	/// <summary>The standard OPC properties of an element.</summary>
	class StandardItemProperties : DarkGray.OpcServer.ICommonStandartItemProperties
	{
		readonly SchemeElement element;

		public StandardItemProperties(SchemeElement element)
		{
			this.element = element;
		}

		public Type ValueType
		{
			get
			{
				string typeName = element.KindDescription?.ValueType;
				return string.IsNullOrEmpty(typeName) ? typeof(object) : Type.GetType(typeName, true);
			}
		}

		/// <summary>The value of the property with the OPC id of the item description, or "".</summary>
		public string Description
		{
			get
			{
				foreach (Property property in element.Properties)
					if (property.PropertyDescription.OpcId == (int)AlvaVio.OPC.OpcProps.OPC_PROPERTY_DESCRIPTION)
						return Convert.ToString(property.Value, CultureInfo.InvariantCulture);
				return "";
			}
		}
	}

	/// <summary>A scheme element: every facet of ISchemeElement is the element itself.</summary>
	public class SchemeElement : ISchemeElement, ITreeElement, ISchemeElementData, ISchemerItem, ISchemeElementServices, ITreeServices, IChangeTickable
	{
		readonly ISchemeElement parent;
		readonly ChangeTickKeeper keeper;
		readonly List<Property> properties = new List<Property>();
		readonly List<IRuntimeProperty> runtimeProperties = new List<IRuntimeProperty>();
		protected readonly List<ISchemeElement> children = new List<ISchemeElement>();
		bool isStarted;

		/// <summary>An element built from the scheme file, typed by the description's kinds.</summary>
		public SchemeElement(ISchemeElement parent, PersistElement persist, ITypesStorage types)
			: this(parent, persist.Kind, persist.Name, persist.Id, types?.FindKind(persist.Kind))
		{
			isStarted = persist.IsStarted;
			var descriptions = KindDescription == null ? new PersistPropertyDescription[0] : KindDescription.Properties;
			AddProperties(descriptions, name => persist.PersistProperties?.FirstOrDefault(p => p.Name == name)?.Value);
			foreach (var child in persist.Elements ?? new PersistElement[0])
				children.Add(new SchemeElement(this, child, types));
		}

		protected SchemeElement(ISchemeElement parent, string kind, string name, string id, ElementDescription kindDescription)
		{
			this.parent = parent;
			Kind = kind;
			NameInTree = name ?? "";
			Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString() : id;
			KindDescription = kindDescription;
			keeper = new ChangeTickKeeper((parent as IChangeTickable)?.TickKeeper as ChangeTickKeeper);
		}

		/// <summary>Properties from their descriptions: runtime ones apart, the others valued by valueOf or their default.</summary>
		protected void AddProperties(IEnumerable<PersistPropertyDescription> descriptions, Func<string, string> valueOf)
		{
			foreach (var persist in descriptions)
			{
				if (string.Equals(persist.IsRuntime, "true", StringComparison.OrdinalIgnoreCase))
				{
					runtimeProperties.Add(new RuntimeProperty(persist.Name));
					continue;
				}
				var description = new PropertyDescription(persist);
				string text = valueOf(persist.Name);
				properties.Add(new Property(description, text == null ? description.DefaultValue : description.Type.Parse(text), keeper));
			}
		}

		public ElementDescription KindDescription { get; }

		public ITreeElement TreeElement => this;
		public ISchemeElementData Data => this;
		public ISchemerItem SchemerItem => this;
		public ISchemeElementServices Services => this;
		public ITreeServices TreeServices => this;
		public IChangeTickKeeper TickKeeper => keeper;

		public string NameInTree { get; }
		public IEnumerable ChildElements => children.ToArray();
		public ISchemeElement Parent => parent;
		public ISchemeElement Root => parent == null ? this : parent.TreeServices.Root;

		public string Id { get; }
		public string Kind { get; }
		public IEnumerable Properties => properties.ToArray();
		public IEnumerable RuntimeProperties => runtimeProperties.ToArray();
		public IElementDescription Description => KindDescription;

		public bool IsDaItem => HasFlag("IsDaItem");
		public bool IsDaGroup => HasFlag("IsDaGroup");
		public bool IsHdaItem => HasFlag("IsHdaItem");
		public bool IsHdaGroup => HasFlag("IsHdaGroup");
		public bool IsStartable => HasFlag("IsStartable");
		public bool IsPermanentStarted => HasFlag("IsPermanentStarted");

		/// <summary>Whether a property of this standard kind holds true.</summary>
		bool HasFlag(string standartKind)
		{
			return properties.Any(p => p.PropertyDescription.StandartKind == standartKind
				&& string.Equals(Convert.ToString(p.Value, CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase));
		}

		public bool IsStarted
		{
			get { return isStarted; }
			set
			{
				if (isStarted == value)
					return;
				isStarted = value;
				keeper.Update(string.Format("Элемент '{0}' {1}", this.GetFullName(), value ? "запущен" : "остановлен"));
			}
		}

		public object OpcProperties => new StandardItemProperties(this);

		public PersistElement PersistElement => new PersistElement
		{
			Kind = Kind,
			Name = NameInTree,
			Id = Id,
			IsStarted = IsStarted,
			PersistProperties = properties.Select(p => new PersistProperty(p.Name, Convert.ToString(p.Value, CultureInfo.InvariantCulture))).ToArray(),
			Elements = children.Select(child => child.Services.PersistElement).ToArray(),
		};
	}

	/// <summary>A read-only element built from a FixedPersistElement, such as a dynamic child.</summary>
	public class FixedSchemeElement : SchemeElement
	{
		public FixedSchemeElement(ISchemeElement parent, FixedPersistElement persist, ITypesStorage types)
			: base(parent, persist.Kind, persist.DisplayName, null, types?.FindKind(persist.Kind))
		{
			AddProperties(persist.PersistProperties, name => null);
			foreach (var child in persist.Elements)
				children.Add(new FixedSchemeElement(this, child, types));
		}
	}

	public class FixedSchemeElementCollection : IElementCollection
	{
		readonly List<ISchemeElement> elements = new List<ISchemeElement>();

		public FixedSchemeElementCollection(ISchemeElement parent, FixedPersistElement[] persists, ITypesStorage types)
		{
			foreach (var persist in persists)
				elements.Add(new FixedSchemeElement(parent, persist, types));
		}

		public IEnumerator GetEnumerator()
		{
			return elements.GetEnumerator();
		}
	}

	/// <summary>Loads the scheme file; with none, the root is empty.</summary>
	public class Schemer : ISchemer
	{
		readonly ITypesStorage types;

		public Schemer(ITypesStorage types)
		{
			this.types = types;
		}

		public ISchemeElement Root { get; private set; }

		/// <summary>Loads the scheme file at path, relative to the program's folder; a missing file gives an empty root.</summary>
		public void Load(string path)
		{
			var persist = new PersistElement();
			if (!string.IsNullOrEmpty(path))
			{
				path = Path.Combine(Application.StartupPath, path);
				if (File.Exists(path))
					persist = (PersistElement)XmlSerialization.Load(typeof(PersistElement), path);
			}
			Root = new SchemeElement(null, persist, types);
		}
	}

	public static class SchemerFactory
	{
		/// <summary>The scheme named by the core's configuration, typed by its driver's description.</summary>
		public static ISchemer GetSchemer(MasterOpc.Engine.ICommonCore core)
		{
			var schemer = new Schemer(((MasterOpc.Engine.ICore)core).RootDescription);
			schemer.Load(core.Config.DefaultFileName);
			return schemer;
		}
	}
}
