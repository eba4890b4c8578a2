/*
 * Exposes the child elements that a dynamic group driver element describes in XML as a scheme
 * element collection under a scheme element. Elements rebuilds the collection on demand.
 * CheckUpdates parses ChildElementsDescription again only when the driver element's change tick is
 * newer than the stored one or nothing has been built yet; otherwise the cached collection is
 * returned.
 */
using System;
using System.IO;

using SoftTech.Diagnostics;
using MasterOpc.Configurator;

using AlvaVio.MasterOpc.Common;

using ALVAVIOSystem.Library;
using ALVAVIOSystem.Library.Functors;
using MetaTech.Library;

namespace MasterOpc.Processing
{
	public class DynamicDriverItemAdapter
	{
		public readonly IDynamicGroupElement driverElement;
		public readonly ISchemeElement schemeElement;

		private ProcessingItems processingItems;

		public DynamicDriverItemAdapter(ISchemeElement schemeElement, IDynamicGroupElement driverElement, ProcessingItems processingItems)
		{
			this.schemeElement = schemeElement;
			this.driverElement = driverElement;

			this.processingItems = processingItems;
		}

		public FixedPersistElement[] GetPersistElements()
		{
			string xml = driverElement.ChildElementsDescription;
			// An empty description yields no elements without any parsing.
			if (StringHlp.IsEmpty(xml))
				return Array<FixedPersistElement>.Empty;

			using (TextReader reader = new StringReader(xml))
				return ((FixedPersistElement)XmlSerialization.Load(typeof(FixedPersistElement), reader)).Elements;
		}

		public IElementCollection Elements
		{
			get
			{
				CheckUpdates();
				return _Elements;
			}
		}
		private FixedSchemeElementCollection _Elements;
		private long oldTick;
		public void CheckUpdates()
		{
			try
			{
				long newTick = driverElement.ChangeTick;
				if (oldTick < newTick || _Elements == null)
				{
					// Without a description, the collection gets no types storage.
					ITypesStorage storage = (schemeElement.Data.Description != null) ? schemeElement.Data.Description.DescriptionsStorage.Context	: null;
					_Elements = new FixedSchemeElementCollection(schemeElement, GetPersistElements(), storage);
					oldTick = newTick;
				}
			}
			catch (Exception exc)
			{
				// On failure the error is traced and the earlier collection, possibly null, stays
				// in place with the old tick, so the next access tries again.
				TraceHlp.WriteException(new Exception(String.Format("Не получилось обновить динамические элементы для элемента '{0}'", schemeElement.GetFullName()), exc));
			}
		}

	}
}
