using System.Collections;
using System.Collections.Generic;
using ALVAVIOSystem.Library;
using MasterOpc.Configurator;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Wraps a scheme element so that its children include the dynamic children the running
	/// driver offers (Processing.GetDynamicChilds). The wrappers of the static children are kept,
	/// so the same element always gives the same wrapper. The change tick moves with the scheme
	/// and with the dynamic groups.
	/// </summary>
	public class DynamicSchemeElement : ISchemeElement, ITreeElement, ITreeServices, IChangeTickable, IChangeTickKeeper, IChangeTickKeeperViewer
	{
		private Core core;
		private ISchemeElement element;
		private DynamicSchemeElement parent;
		private DynamicSchemeElement root;
		private Dictionary<ISchemeElement, DynamicSchemeElement> wrappers = new Dictionary<ISchemeElement, DynamicSchemeElement>();

		public DynamicSchemeElement(Core core, ISchemeElement element, DynamicSchemeElement parent, DynamicSchemeElement root)
		{
			this.core = core;
			this.element = element;
			this.parent = parent;
			this.root = root ?? this;
		}

		public ITreeElement TreeElement { get { return this; } }
		public ISchemeElementData Data { get { return element.Data; } }
		public ISchemerItem SchemerItem { get { return element.SchemerItem; } }
		public ISchemeElementServices Services { get { return element.Services; } }
		public ITreeServices TreeServices { get { return this; } }
		public IChangeTickKeeper TickKeeper { get { return this; } }

		public string NameInTree { get { return element.TreeElement.NameInTree; } }
		public ISchemeElement Parent { get { return parent; } }
		public ISchemeElement Root { get { return root; } }

		public IEnumerable ChildElements
		{
			get
			{
				ArrayList result = new ArrayList();
				lock (this)
				{
					var current = new Dictionary<ISchemeElement, DynamicSchemeElement>();
					foreach (ISchemeElement child in element.TreeElement.ChildElements)
					{
						DynamicSchemeElement wrapper;
						if (!wrappers.TryGetValue(child, out wrapper))
							wrapper = new DynamicSchemeElement(core, child, this, root);
						current[child] = wrapper;
						result.Add(wrapper);
					}
					wrappers = current;
				}

				IElementCollection dynamicChilds = core.Processing.GetDynamicChilds(this);
				if (dynamicChilds != null)
					foreach (object child in dynamicChilds)
						result.Add(child);
				return result;
			}
		}

		/// <summary>
		/// The scheme's tick plus the ticks of the dynamic groups, so that a change of either, or
		/// a group that comes or goes, moves it.
		/// </summary>
		public long ChangeTick
		{
			get
			{
				long tick = ((IChangeTickable)element).TickKeeper.ChangeTick;
				foreach (DynamicDriverItemAdapter adapter in new List<DynamicDriverItemAdapter>(core.Processing.DynamicDriverItems.Table.Values))
					tick += adapter.driverElement.ChangeTick + 1;
				return tick;
			}
		}

		public string LastUpdateMarker
		{
			get
			{
				var viewer = ((IChangeTickable)element).TickKeeper as IChangeTickKeeperViewer;
				return viewer != null ? viewer.LastUpdateMarker : "?";
			}
		}
	}
}
