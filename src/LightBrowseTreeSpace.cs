/*
 * Keeps an in-memory OPC browse tree of devices and their items, built from scheme elements and,
 * when available, from device mirrors. Synchronize compares the stored devices with the root
 * element's children by name and adds, drops or rebuilds devices, rebuilding one only when its
 * change tick differs. SyncronizeDevice does the same for a single device. BrowseItem and
 * BrowseChilds resolve colon-separated full names against the stored devices under the same lock
 * that guards those changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ALVAVIOSystem.Library;
using DarkGray.OpcServer;
using MasterOpc.Configurator;
using MetaTech.Library;
using DeviceMirror = MasterOpc.Processing.Processing.DeviceMirror;

namespace MasterOpc.Processing
{
	// реализует дерево тегов на основе зеркал
	// в классе и в иерархии объектов класса есть небольшое дублирование
	// (поля name, children и т.д.), но для разделения ответственности типов
	// это более логично.
	public class LightBrowseTreeSpace : IBrowseTreeSpace
	{
		/// <summary>
		/// Guards the devices list during rebuilds and during name lookups, so a browse never sees
		/// a half-replaced device.
		/// </summary>
		object locker = new object();

		/// <summary>
		/// Nameless, parentless root; every device is given it as Parent, and FindElement returns
		/// it for an empty full name.
		/// </summary>
		Item rootItem = new Item();

		/// <summary>
		/// Keyed by each device's NameInTree; the SortedList keeps keys unique and returns devices
		/// in key order when the root is browsed.
		/// </summary>
		SortedList<string, Device> devices = new SortedList<string, Device>();

		// производит синхронизацию структуры браузинга со схемой
		// возвращает true, если что-то было изменено
		public bool Synchronize(ISchemeElement root, MetaTech.Library.Getter<DeviceMirror, string> mirrorGetter)
		{
			// Devices are matched to the root's child elements by device Name against NameInTree;
			// the results give devices with no element, elements with no device, and matched
			// pairs.
			CollectionSynchronizer.CompareResults<Device, ISchemeElement> results =
				CollectionSynchronizer.Compare(
				devices.Values,
				delegate(Device device)	{ return device.Name; },
				ToTypedEnumerable<ISchemeElement>(root.TreeElement.ChildElements),
				delegate(ISchemeElement elem)	{ return elem.TreeElement.NameInTree; }
				);

			// Additions or removals alone mark a change; a matched pair can also set it further
			// down when its tick differs.
			bool hasChanged = results.OnlyLeft.Count > 0 || results.OnlyRight.Count > 0;

			lock (locker)
			{
				foreach (Device device in results.OnlyLeft)
				{
					devices.Remove(device.Name);
				}

				foreach (ISchemeElement elem in results.OnlyRight)
				{
					string deviceName = elem.TreeElement.NameInTree;
					devices.Add(deviceName, MakeDeviceRecursive(elem, mirrorGetter.Invoke(deviceName)));
				}

				// A matched device is rebuilt only on a tick mismatch: stored 4 against a mirror's
				// DescriptionChangeTick of 5 rebuilds it, while equal ticks leave the old tree
				// untouched.
				foreach (var pair in results.Pairs)
				{
					string deviceName = pair.Key.Name;
					DeviceMirror mirror = mirrorGetter.Invoke(deviceName);
					if (pair.Key.ChangeTick != GetChangeTick(pair.Value, mirror))
					{
						// Remove comes before Add because SortedList.Add throws on a key that is
						// already present.
						devices.Remove(deviceName);
						devices.Add(deviceName, MakeDeviceRecursive(pair.Value, mirror));
						hasChanged = true;
					}
				}
			}
			
			return hasChanged;
		}


		// при добавлении в многопользовательском режиме через серверный конфигуратор вызывается этот метод
		// т.к. в серверном конфигураторе нет зеркала, то добавляется тег без свойств и дочерних тегов
		// при возвращении в основное приложение мы обработаем изменения в Synchronize
		public void SyncronizeDevice(ISchemeElement deviceElement, DeviceMirror deviceMirror)
		{
			string deviceName = deviceElement.TreeElement.NameInTree;
			// An unknown device is always built; a known one is rebuilt only when its stored tick
			// differs from the current one.
			bool hasChanged = true;
			if (devices.ContainsKey(deviceName))
			{
				hasChanged = (devices[deviceName].ChangeTick != GetChangeTick(deviceElement, deviceMirror));
			}
			
			if (hasChanged)
				lock (locker)
				{
					devices.Remove(deviceName);
					devices.Add(deviceName, MakeDeviceRecursive(deviceElement, deviceMirror));
				}
		}

		/// <summary>
		/// Создает объект устройства на основе элемента
		/// </summary>
		Device MakeDeviceRecursive(ISchemeElement element, DeviceMirror deviceMirror)
		{
			// The device's own name, flags and properties always come from the scheme element.
			// With a mirror, its children come from the mirror's persisted elements; without one,
			// they come from the element's tree children.
			Device device = new Device();
			device.ChangeTick = GetChangeTick(element, deviceMirror);
			// The device's Parent is rootItem in both branches, so its FullName starts from the
			// root.
			if (deviceMirror != null)
			{
				SynchronizeItem(device, element, rootItem);

				ITypesStorage context = null;

				// contextSource почему-то приходил null, потому делаем эту защитную проверку
				if (element.Data.Description != null)
					context = element.Data.Description.DescriptionsStorage.Context;

				// Each persisted element becomes an item whose parent is this device, resolved
				// with the element description's type context, or null when there is no
				// description.
				device.Children =
					Array.ConvertAll(deviceMirror.Elements,
						 delegate(FixedPersistElement elem)	{ return MakeItemFromPersistRecursive(elem, device, context); }
						);
				// Children are kept sorted by name with culture-sensitive string.Compare, matching
				// the order built in SynchronizeItemRecursive.
				Array.Sort(device.Children, delegate(Item item1, Item item2) { return string.Compare(item1.Name, item2.Name); });
			}
			else
			{
				SynchronizeItemRecursive(device, element, rootItem);
			}
			return device;
		}

		/// <summary>
		/// Order of precedence: the mirror's DescriptionChangeTick, then the element's TickKeeper
		/// tick when the element is IChangeTickable, otherwise 0. With no mirror and no tick, both
		/// sides read 0, so such a matched device is never rebuilt.
		/// </summary>
		long GetChangeTick(ISchemeElement element, DeviceMirror deviceMirror) 
		{
			if (deviceMirror != null) 
				return deviceMirror.DescriptionChangeTick;
			if (element is IChangeTickable)
				return ((IChangeTickable)element).TickKeeper.ChangeTick;
			return 0;
		}

		Item MakeItemFromPersistRecursive(FixedPersistElement persistElement, Item parent, ITypesStorage context)
		{
			Item item = new Item();
			// The persisted element is wrapped as a scheme element, so the same recursive builder
			// serves both sources.
			FixedSchemeElement element = new FixedSchemeElement(null, persistElement, context);
			SynchronizeItemRecursive(item, element, parent);
			return item;
		}

		// синхронизация информации об элементе с элементом схемы рекурсивно
		void SynchronizeItemRecursive(Item item, ISchemeElement element, Item parent)
		{
			SynchronizeItem(item, element, parent);
			// Children are built depth-first and then sorted by name with culture-sensitive
			// string.Compare; lookup by name is linear, so the order affects only browse output.
			List<Item> children = new List<Item>();
			foreach (ISchemeElement child in element.TreeElement.ChildElements)
			{
				Item childItem = new Item();
				SynchronizeItemRecursive(childItem, child, item);
				children.Add(childItem);
			}

			children.Sort(delegate(Item item1, Item item2) { return string.Compare(item1.Name, item2.Name); });
			item.Children = children.ToArray();
		}

		void SynchronizeItem(Item item, ISchemeElement element, Item parent)
		{
			item.Parent = parent;
			item.Name = element.TreeElement.NameInTree;
			item.IsHdaGroup = element.Data.IsHdaGroup;
			item.IsHdaItem = element.Data.IsHdaItem;
			item.IsDaGroup = element.Data.IsDaGroup;
			item.IsDaItem = element.Data.IsDaItem;
			// Only properties whose description has an OpcId are exposed. Each property is cast to
			// the configurator's Property type, so any other IProperty implementation throws
			// InvalidCastException here.
			List<Property> browseProperties = new List<Property>();
			foreach (IProperty iprop in element.Data.Properties)
			{
				MasterOpc.Configurator.Property prop = (MasterOpc.Configurator.Property)iprop;
				// берем подряд те свойства, которые имеют OpcId
				if (prop.PropertyDescription.OpcId != null)
				{
					browseProperties.Add(MakeProperty(prop, item));
				}
			}
			item.Properties = browseProperties.ToArray();
			
			// Standard OPC properties are taken from the element's SchemerItem rather than from
			// its property list.
			item.StandardProperties = new BrowseStandardItemProperties(
				element.SchemerItem.OpcProperties);
		}

		Property MakeProperty(MasterOpc.Configurator.Property schemeProperty, Item parent)
		{
			Property prop = new Property();
			prop.Parent = parent;
			prop.Name = schemeProperty.Name;
			prop.PropertyID = schemeProperty.PropertyDescription.OpcId != null
				? schemeProperty.PropertyDescription.OpcId.Value : 16666;	// 16666 PROPERTY_UNKNOWN
			prop.Description = schemeProperty.PropertyDescription.DisplayName;
			prop.ValueType = schemeProperty.PropertyDescription.Type.ValueType;
			prop.Value = schemeProperty.Value;	// недоразумение
			return prop;
		}

		/// <summary>
		/// Each element is cast lazily during enumeration, so a child of another type fails only
		/// when it is reached.
		/// </summary>
		static IEnumerable<T> ToTypedEnumerable<T>(IEnumerable enumerable)
		{
			foreach (T item in enumerable)
			{
				yield return item;
			}
		}

		// ищет элемент по полному имени. возвращает null, если не найден
		private Item FindElement(string fullName)
		{
			// Example: "Dev1:Group:Tag" splits into three parts. Dev1 is looked up among the
			// devices, then Group among its children, then Tag. A name with no colon yields the
			// device itself, and any missing part yields null.
			if (fullName != "")
			{
				string[] names = fullName.Split(new char[] { ':' });
				if (names.Length > 0)
				{	// ищем устройство
					Device device;
					if (!devices.TryGetValue(names[0], out device))
						return null;
					
					Item item = device;
					for (int i = 1; i < names.Length; i++)
					{	// ищем элемент в ветке устройства
						string name = names[i];
						// The match is an exact, case-sensitive comparison against a linear scan
						// of the children.
						Item foundItem = Array.Find(item.Children, delegate(Item sample) { return sample.Name == name; });
						if (foundItem == null)
							return null;
						item = foundItem;
					}
					return item;
				}
			}
			// полное имя -- пустая строка
			return rootItem;
		}

		#region IBrowseTreeSpace Members

		public IBrowseTreeSpaceItem BrowseItem(string fullName)
		{
			// Null and empty names return the root at once, without taking the lock.
			if (fullName == null) return this.rootItem;
			if (fullName == "") return this.rootItem;
			IBrowseTreeSpaceItem res;
			lock (locker)
			{
				res = FindElement(fullName);
			}
			return res;
		}

		/// <summary>
		/// The root yields an array of all devices, an unknown name yields an empty array, and any
		/// other item yields its own Children array.
		/// </summary>
		public IBrowseTreeSpaceItem[] BrowseChilds(string fullName)
		{
			// An empty name (or null) names the root, whose children are the devices.
			if (fullName == null) fullName = "";
			Item item;
			IBrowseTreeSpaceItem[] res;
			lock (locker)
			{
				item = FindElement(fullName);
				if (item == null)
					res = Array<IBrowseTreeSpaceItem>.Empty;
				else if (item == rootItem)
					res = CollectionHlp.ToArray(devices.Values);
				else
					res = item.Children;
			}
			return res;
		}

		#endregion

		/// <summary>
		/// One node of the browse tree; all values are filled in by SynchronizeItem and the
		/// recursive builders.
		/// </summary>
		class Item : IBrowseTreeSpaceItem
		{
			public Item Parent;
			string _name = "";
			public string Name
			{
				get { return _name; }
				set { _name = value; }
			}

			/// <summary>
			/// Recomputed on each call by walking up through the parents, so its cost grows with
			/// the node's depth.
			/// </summary>
			public string FullName
			{
				get
				{
					if (Parent == null) return Name;
					else return Parent.FullName.AddToEnd(this.Name);
				}
			}
			/// <summary>
			/// Starts as an empty array, not null, so Array.Find in FindElement does not throw on
			/// leaves.
			/// </summary>
			public Item[] Children = Array<Item>.Empty;

			private bool _IsDaGroup;
			public bool IsDaGroup
			{
				get { return _IsDaGroup; }
				set { _IsDaGroup = value; }
			}
			private bool _IsHdaGroup;
			public bool IsHdaGroup
			{
				get { return _IsHdaGroup; }
				set { _IsHdaGroup = value; }
			}
			private bool _IsDaItem;
			public bool IsDaItem
			{
				get { return _IsDaItem; }
				set { _IsDaItem = value; }
			}
			private bool _IsHdaItem;
			public bool IsHdaItem
			{
				get { return _IsHdaItem; }
				set { _IsHdaItem = value; }
			}
			private IBrowseItemProperty[] _Properties;
			public IBrowseItemProperty[] Properties
			{
				get { return _Properties; }
				set { _Properties = value; }
			}
			private IStandartItemProperties _StandardProperties;
			public IStandartItemProperties StandardProperties
			{
				get { return _StandardProperties; }
				set { _StandardProperties = value; }
			}
		}

		/// <summary>
		/// ChangeTick records the tick the device was built from; it is compared with the current
		/// tick to decide whether to rebuild.
		/// </summary>
		class Device : Item
		{
			public long ChangeTick;
		}

		/// <summary>
		/// A browse property tied to its owning item; ItemID is built from the parent's full name
		/// plus this property's name.
		/// </summary>
		class Property : IBrowseItemProperty
		{
			public string Name;
			public Item Parent;
			private Type _ValueType;
			public Type ValueType
			{
				get { return _ValueType; }
				set { _ValueType = value; }
			}
			private int _PropertyID;
			public int PropertyID
			{
				get { return _PropertyID; }
				set { _PropertyID = value; }
			}
			public string ItemID
			{
				get { return Parent.FullName.AddToEnd(Name); }
			}
			private string _Description;
			public string Description
			{
				get { return _Description; }
				set { _Description = value; }
			}
			private object _Value;
			public object Value
			{
				get { return _Value; }
				set { _Value = value; }
			}
		}
	}
}
