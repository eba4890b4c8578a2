/*
 * Keeps a driver's element tree in step with a scheme tree. GetAllElementInfos flattens the scheme
 * into SourceElementInfo records for elements and their runtime properties. SynchronizeElements
 * pairs these records with the registered driver items by source object and stops and removes
 * driver items whose source is gone, deepest first. It then adds driver elements for new sources,
 * parents first so each parent's driver item already exists, and only after that starts the new
 * startable elements. SynchronizeDynamicElements does a similar pairing for the adapters of
 * dynamic groups.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using MasterOpc.Configurator;
using MetaTech.Library;
using AlvaVio.MasterOpc.Common;

using ALVAVIOSystem.Library;
using ALVAVIOSystem.Library.Functors;
using SoftTech.Diagnostics;

namespace MasterOpc.Processing
{
	public class DriverStructurer
	{
		public static object TranslateHandler(object item)
		{
			return item;
		}

		/// <summary>
		/// Describes one source to mirror, either a scheme element or a runtime property, together
		/// with the scheme element it hangs under, which is null at the top of the walk.
		/// </summary>
		public class SourceElementInfo
		{
			public readonly ISchemeElement SchemeElement;
			public readonly IRuntimeProperty Property;
			public readonly ISchemeElement Parent;

			public SourceElementInfo(ISchemeElement schemeElement, ISchemeElement parentElement)
			{
				SchemeElement = schemeElement;
				Parent = parentElement;
			}

			public SourceElementInfo(IRuntimeProperty property, ISchemeElement parentElement)
			{
				Property = property;
				Parent = parentElement;
			}

			public object SourceElement
			{
				get
				{
					// This object is the key used to match driver items, so a property is matched
					// by the property object itself.
					return (SchemeElement != null) ? (object)SchemeElement : Property;
				}
			}

			public string DisplayName
			{
				get
				{
					if (SchemeElement != null)
						return SchemeElement.GetFullName();
					// A property shows as its parent's full name, a colon and the property name;
					// when neither case applies the text is <null>.
					if (Property != null && Parent != null)
						return Parent.GetFullName() + ":" + Property.Name;
					return "<null>";
				}
			}
		}

		/// <summary>
		/// Keeps only records for scheme elements whose data is startable; property records are
		/// dropped.
		/// </summary>
		public static List<ISchemeElement> GetAllStartableElements(IList<SourceElementInfo> elements)
		{
			List<ISchemeElement> result = new List<ISchemeElement>();
			foreach (var info in elements)
				if (info.SchemeElement != null && info.SchemeElement.Data.IsStartable)
					result.Add(info.SchemeElement);
			return result;
		}

		public static void SynchronizeElements(
			ISchemeElement root, 
			IDriverElement driver, 
			ProcessingItems processingItems,
			IDriverItems driverItems,
			ILogging logger
			)
		{
			// Passing true leaves out startable elements that are not started, together with their
			// subtrees.
			List<SourceElementInfo> srcElems = GetAllElementInfos(root, true);
			SynchronizeElements(srcElems, driver, processingItems, driverItems, logger);
		}

		public static void SynchronizeElements(
			List<SourceElementInfo> elements, 
			IDriverElement driver, 
			ProcessingItems processingItems,
			IDriverItems driverItems,
			ILogging logger
			)
		{
			#region Список всех элементов, необходимых процессингу (включая свойства)
			// Maps each source object to its record; if two records share a source, the later one
			// wins.
			Dictionary<object, SourceElementInfo> elementIndex = new Dictionary<object, SourceElementInfo>();
			foreach (SourceElementInfo info in elements)
				elementIndex[info.SourceElement] = info;
			#endregion

			#region Синхронизируем таблицы  (Элементы схемы <--> директивные элементы)
			// Both sides are keyed by source object. Below, Lefts are treated as sources with no
			// driver item and Rights as driver items whose source is no longer present.
			Synchronizer.SynchroResults result = Synchronizer.Synchronize(
				elements, 
					new GetFunctor1(delegate(object info) { return ((SourceElementInfo)info).SourceElement; }), 
					new GetFunctor1(delegate(object elem) { return DictionaryHlp.GetValueOrDefault(elementIndex, elem); }),

				driverItems.All,
					new GetFunctor1(delegate(object info) { return ((IDriverElementInfo)info).SourceElement; }), 
					new GetFunctor1(delegate(object elem) { return driverItems.Find(elem); })
				);

			ArrayList staleItems = new ArrayList((object[])result.Rights);
			// Deepest first: property items sort ahead of all scheme items because they get
			// int.MaxValue, and the root comes last.
			staleItems.Sort(new ComparerByLevel());
			// Every stale item is stopped before any is detached, so no element is still running
			// when its parent or child goes away; a failed Stop is traced and the loop continues.
			foreach (IDriverElementInfo item in staleItems)
			{
				try
				{
					IStartableElement startable = item.DriverElement as IStartableElement;
					if (startable != null)
						startable.Stop();
				}
				catch (Exception exc)
				{
					TraceHlp.WriteException(exc);
				}
			}

			foreach (IDriverElementInfo info in staleItems)
			{
				IDriverElement parent = info.ParentDriverElement;
				try
				{
					if (parent != null)
						parent.RemoveChild(info.DriverElement);
				}
				catch (Exception exc)
				{
					TraceHlp.WriteException(exc);
				}
			
				// The item is dropped from both tables even when RemoveChild threw.
				driverItems.Remove(info.SourceElement);
				processingItems.RemoveItem(info.SourceElement);
			}

			#region Схема <-- Драйверские элементы
			ArrayList startables = new ArrayList();
			ArrayList sourcesToAdd = new ArrayList((object[])result.Lefts);
			// Parents come before children because Add looks up the parent's driver item, which
			// must already be registered.
			sourcesToAdd.Sort(new SourceElementComparerByLevel());
			foreach (SourceElementInfo info in sourcesToAdd)
			{
				// По идее, драйверный элемент должен быть создан предком элемента,
				// для которого мы его ищем... Предка, к счастью, искать не надо... 
				
				// Если он существует, значит, этот предок уже есть--создан ранее.
				IDriverElementInfo driverInfo = null;
				try
				{
					driverInfo = Add(info, driver, processingItems, driverItems);
				}
				catch (UserException exc)
				{
					logger.AddMessage(UserExceptionHlp.GetMessage(exc));
					TraceHlp.WriteArgs(exc.ToString());
				}
				catch (Exception exc)
				{
					TraceHlp.WriteException(exc);
				}

				// A failed add skips only this element; the nearest startable element, itself or an
				// ancestor, is marked not started, and the other elements in the list are still added.
				if (driverInfo == null)
				{
					ISchemeElement stop = FindParentStopableElement(info.SchemeElement, info.Parent);
					// Nothing is logged when the element found is already not started, so a failed
					// subtree produces one message.
					if (stop == null || !stop.Data.IsStarted)
						continue;
					stop.Data.IsStarted = false;
					logger.AddMessage(String.Format("Ошибка. Элемент '{0}' прекращаем переводить в режим исполнения", stop.GetFullName()));
					continue;
				}
					

				// Starting waits until every add is done, so a started element already has its
				// whole subtree.
				if (driverInfo.DriverElement is IStartableElement)
					startables.Add(driverInfo);
			}
			#endregion

			#region Исполняем активные элементы (пункт 3)
			// Start runs in add order, so parents start before their children. A UserException is
			// only logged, while any other failure also marks the scheme element as not started.
			foreach (IDriverElementInfo item in startables)
			{
				try
				{
					((IStartableElement)item.DriverElement).Start();
				}
				catch (UserException exc)
				{
					logger.AddMessage(UserExceptionHlp.GetMessage(exc));
					TraceHlp.WriteArgs(exc.ToString());
				}
				catch (Exception exc)
				{
					TraceHlp.WriteException(exc);
					ISchemeElement schemeElement = item.SourceElement as ISchemeElement;
					if (schemeElement != null && schemeElement.Data.IsStarted)
					{
						schemeElement.Data.IsStarted = false;
						logger.AddMessage(String.Format("Ошибка. Элемент '{0}' прекращаем переводить в режим исполнения", schemeElement.GetFullName()));
					}
				}			
			}
			#endregion

			#endregion
		}

		/// <summary>
		/// Walks up from the element, or from the parent when the element is null as in a property
		/// record, and returns the first startable element, or null when none is found up to the
		/// root.
		/// </summary>
		private static ISchemeElement FindParentStopableElement(ISchemeElement element, ISchemeElement parent)
		{
			if (element == null)
				element = parent;

			while (element != null)
			{
				if (element.Data.IsStartable)
					return element;

				element = element.TreeElement.Parent;
			}

			return null;
		}

		/// <summary>
		/// Creates the driver element for one source under its parent's driver element and
		/// registers it. It returns null after tracing when the parent or the new element is
		/// missing, and lets exceptions from AddChild reach the caller.
		/// </summary>
		private static IDriverElementInfo Add(
			SourceElementInfo source, 
			IDriverElement driver,
			ProcessingItems processingItems,
			IDriverItems driverItems
			)
		{
			// The tree root maps onto the driver's IDriverElement service (a wrapped driver
			// refuses AddChild on itself), with no parent and an adapter with no runtime element.
			if (source.SchemeElement != null && source.SchemeElement == source.SchemeElement.TreeServices.Root)
				return driverItems.Add(source.SourceElement, driver, null, new DriverItemAdapter(null, null));

			IDriverElementInfo parentInfo = driverItems.Find(source.Parent);
			if (parentInfo == null)
			{
				TraceHlp.WriteException(new Exception(String.Format("Не найден родитель при добавлении элемента '{0}'", source.DisplayName)));
				return null;
			}

			IDriverElement parent = parentInfo.DriverElement;
			if (parent == null)
			{
				TraceHlp.WriteException(new Exception(String.Format("Не найден родитель при добавлении элемента '{0}'", source.DisplayName)));
				return null;
			}

			IElementOptions options = null;
			IItemCallback callback = null;
			// A scheme element gets options built over its own data with an empty reference
			// collection, and a callback routed through the processing items.
			if (source.SchemeElement != null)
			{
				IDriverElementCollection driverElements = new DriverElementCollection(Array<object>.Empty);
				options = new OptionsAdapter(source.SchemeElement, driverElements);
				callback = new ItemCallbackAdapter(processingItems, source.SchemeElement);
			}
			if (source.Property != null)
			{
				// A property becomes a child whose kind is the property name, with a fixed
				// configuration name and no properties.
				options = new PropertyOptions(source.Property.Name, "<без имени>");
				callback = new DriverPropertyAdapter(processingItems, source.Property);
			
			}
			IDriverElement elem = parent.AddChild(options, callback);
			if (elem == null)
			{
				TraceHlp.WriteException(new FException("Протокольный драйвер создал null для элемента '{0}'", source.DisplayName));
				return null;
			}

            // Either service may be absent; the adapter receives whatever the new element
            // provides.
            IRuntimeElement runtimeElement = ServiceHlp.FindService(elem, typeof(IRuntimeElement)) as IRuntimeElement;
            IHistoricRuntimeElement historicRuntime = ServiceHlp.FindService(elem, typeof(IHistoricRuntimeElement)) as IHistoricRuntimeElement;
            IDriverItemAdapter driverItemAdapter = new DriverItemAdapter(runtimeElement, historicRuntime);
			return driverItems.Add(source.SourceElement, elem, parent, driverItemAdapter);
		}

		/// <summary>
		/// Orders records by depth: 0 for a record without a parent, otherwise the parent's level
		/// plus one, so a property ranks with its parent's child elements.
		/// </summary>
		public class SourceElementComparerByLevel : IComparer
		{
			public int Compare(object x, object y)
			{
				SourceElementInfo ix = (SourceElementInfo)x;
				SourceElementInfo iy = (SourceElementInfo)y;

				int level1 = GetSourceElementLevel(ix.SourceElement, ix.Parent);
				int level2 = GetSourceElementLevel(iy.SourceElement, iy.Parent);

				return level1.CompareTo(level2);
			}
		}

		private static int GetSourceElementLevel(object source, ISchemeElement parent)
		{
			if (parent != null)
				return parent.GetLevel() + 1;
			return 0;
		}

		/// <summary>
		/// Orders driver items deepest first by negating the comparison; for levels 2 and 5 it
		/// returns a positive value, so the level-5 item sorts first.
		/// </summary>
		public class ComparerByLevel : IComparer
		{
			public int Compare(object x, object y)
			{
				IDriverElementInfo ix = (IDriverElementInfo)x;
				IDriverElementInfo iy = (IDriverElementInfo)y;

				int level1 = int.MaxValue;
				if (ix.SourceElement is ISchemeElement)
					level1 = ((ISchemeElement)ix.SourceElement).GetLevel();

				int level2 = int.MaxValue;
				if (iy.SourceElement is ISchemeElement)
					level2 = ((ISchemeElement)iy.SourceElement).GetLevel();

				return -level1.CompareTo(level2);
			}
		}

		/// <summary>
		/// Options for a property child: no references, an empty property list, an empty
		/// configuration id, and itself as the context.
		/// </summary>
		public class PropertyOptions : IElementOptions, IOptions, IElementContext
		{
			string kind;
			string configName;
			IPropertyCollection _Properties = new PropertyCollectionAdapter(new IProperty[0]);
			public PropertyOptions(string kind, string configurationName)
			{
				this.kind = kind;
				configName = configurationName;
			}
			#region IElementOptions Members

			public IDriverElementCollection References
			{
				get{ return null; }
			}

			public string Kind
			{
				get{ return kind; }
			}

			public IPropertyCollection Properties
			{
				get{ return _Properties; }
			}

			public IElementContext Context
			{
				get{ return this; }
			}

			public string ConfigurationName
			{
				get { return configName; }
			}

			public string ConfigurationId
			{
				get { return ""; }
			}
			#endregion
		}

		public static List<SourceElementInfo> GetAllElementInfos(ISchemeElement element, bool isSkipNonStarted)
		{
			List<SourceElementInfo> result = new List<SourceElementInfo>(10000);
			GetAllElementInfos(result, element, isSkipNonStarted, null /*parent*/);
			return result;
		}

		/// <summary>
		/// Pre-order walk: the element is added before its child subtrees, and its runtime
		/// properties are added after them.
		/// </summary>
		public static void GetAllElementInfos(List<SourceElementInfo> result, ISchemeElement element, bool isSkipNonStarted, ISchemeElement parent)
		{
			// An element whose kind starts with MasterOpcToolkitGroup is transparent: it adds no
			// record, and its children are listed under the group's own parent.
			if (element.Data.Kind != null && element.Data.Kind.StartsWith("MasterOpcToolkitGroup"))
			{
				foreach (ISchemeElement child in element.TreeElement.ChildElements)
				    GetAllElementInfos(result, child, isSkipNonStarted, parent);
				return;
			}

			bool isElementChildrenVisible = true;
			{
				bool isElementVisible = true;
				// When skipping is requested, a startable element that is not started hides
				// itself, its subtree and its properties.
				if (isSkipNonStarted && element.Data.IsStartable && !element.Data.IsStarted)
				{
					// если элемент некорректен (IsStarted == false), это "висит" (!IsStarted) вся его служба 
					isElementVisible = false;
					isElementChildrenVisible = false;
				}
				if (isElementVisible)
					result.Add(new SourceElementInfo(element, parent));
				if (isElementChildrenVisible)
				{
					foreach (ISchemeElement child in element.TreeElement.ChildElements)
						GetAllElementInfos(result, child, isSkipNonStarted, element); 
					foreach (IRuntimeProperty property in element.Data.RuntimeProperties)
						result.Add(new SourceElementInfo(property, element));
				}
			}
		}

		
		/// <summary>
		/// Builds a dynamic adapter for each registered driver item whose source is a scheme
		/// element and whose driver element offers IDynamicGroupElement, and drops adapters whose
		/// group is no longer among them.
		/// </summary>
		public static void SynchronizeDynamicElements(IDriverItems driverItems, DynamicDriverItems dynamicItems, ProcessingItems processingItems, bool isRuntime)
		{
			#region Список driver-адаптеров (IDriverItems), для которых построены динамические элементы
			List<IDriverElementInfo> listInfo = new List<IDriverElementInfo>();
			// Outside runtime the list stays empty, so every existing dynamic adapter is removed
			// below.
			if (isRuntime)
			{
				foreach (IDriverElementInfo info in driverItems.All)
				{
					IDynamicGroupElement dyn = ServiceHlp.FindService(info.DriverElement, typeof(IDynamicGroupElement)) as IDynamicGroupElement;
					if (dyn != null && info.SourceElement is ISchemeElement)
						listInfo.Add(info);
				}			
			}
			#endregion

			CollectionSynchronizer.CompareResults<IDriverElementInfo, DynamicDriverItemAdapter> comparing;
			// Driver items and adapters are paired when their driver element keys are equal;
			// adapters that are paired are kept as they are.
			comparing = CollectionSynchronizer.Compare<IDriverElementInfo, DynamicDriverItemAdapter, object>(
					listInfo,
					delegate(IDriverElementInfo info) { return info.DriverElement; },
					dynamicItems.Table.Values,
					delegate(DynamicDriverItemAdapter adapter) { return adapter.driverElement; }
					);
			foreach (DynamicDriverItemAdapter dynamicElement in comparing.OnlyRight)
				dynamicItems.Table.Remove(dynamicElement.schemeElement);

			foreach (IDriverElementInfo driverElementInfo in comparing.OnlyLeft)
			{
				IDynamicGroupElement dynamicGroupItem = 
					(IDynamicGroupElement)ServiceHlp.GetService(driverElementInfo.DriverElement, typeof(IDynamicGroupElement));

				// Keyed by scheme element, the same key used for removal above.
				dynamicItems.Table[driverElementInfo.SourceElement] = new DynamicDriverItemAdapter((ISchemeElement)driverElementInfo.SourceElement, dynamicGroupItem, processingItems);
			}
		}		
	}

	internal class UserExceptionHlp
	{
		/// <summary>
		/// Joins the messages of the exception and its nested UserException inner exceptions,
		/// outermost first. The chain ends at the first inner exception of another type, so an
		/// outer A over an inner B gives "A -&gt; B".
		/// </summary>
		public static string GetMessage(UserException exc)
		{
			ArrayList messages = new ArrayList();
			for (UserException curExc = exc; curExc != null; curExc = curExc.InnerException as UserException)
				messages.Add(curExc.Message);
			return String.Join(" -> ", (string[])messages.ToArray(typeof(string)));
		}
	}
}
