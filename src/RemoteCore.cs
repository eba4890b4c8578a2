/*
 * Exposes the design scheme tree to other application domains through MarshalByRefObject wrappers.
 * The constructor takes the core and its design core while a CoreLocker is held and keeps both
 * after the lock is released. Root wraps the schemer root lazily and only once, while each read of
 * Childs builds fresh wrappers for the element's current children.
 */
using System;
using System.Collections;
using System.Threading;
using System.Security;
using MasterOpc.Engine;
using MasterOpc.Configurator;

using AlvaVio.MasterOpc.Common;

using System.Runtime.Remoting.Lifetime;

using ALVAVIOSystem.Library;

using MasterOpc.Processing;
using DarkGray.OpcServer;

using SoftTech.Diagnostics;

namespace MasterOpc.Processing
{
	public class RemoteCore : MarshalByRefObject
	{
		public RemoteCore()
		{
			// The lock is held only while the two references are taken; the using block releases
			// it at once.
			using (MasterOpc.Engine.CoreLocker locker = new CoreLocker(true, "RemoteCore"))
			{
				core = locker.Core;
				designCore = ((Core)locker.Core).DesignCore;
			}
		}
		public MasterOpc.Engine.ICore core;
		public MasterOpc.Engine.IDesignCore designCore;

		public RemoteTreeElement Root
		{
			get
			{
				if (_Root == null)
					_Root = new RemoteTreeElement(this, designCore.Schemer.Root);
				return _Root;
			}
		}
		private RemoteTreeElement _Root;
	}
	public class RemoteTreeElement : MarshalByRefObject
	{
		public RemoteTreeElement(RemoteCore core, ISchemeElement element)
		{
			this.core = core;
			this.element = element;
		}
		RemoteCore core;
		ISchemeElement element;

		public string Name		
		{ get 
		  { 
			  TraceHlp.WriteArgs(System.Threading.Thread.CurrentThread.GetHashCode());
			  return element.TreeElement.NameInTree; 
		  } 
		}
		public bool IsOpcDa { get { return true; } }
		public string OpcFullName { get { return element.GetFullName(); } }
		public RemoteTreeElement[] Childs
		{
			get
			{
				// A new array of new wrappers is built on every read, reflecting children added
				// since the last call.
				ArrayList result = new ArrayList();
				foreach (ISchemeElement childElement in element.TreeElement.ChildElements)
					result.Add(new RemoteTreeElement(core, childElement));
				return (RemoteTreeElement[])result.ToArray(typeof(RemoteTreeElement));
			}
		}
	}
}
