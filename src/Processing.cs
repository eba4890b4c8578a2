/*
 * Runs the driver runtime on a schedule and serves OPC and HDA item registrations. Three timers
 * drive the work: one calls OnTimer on every registered processing item, one synchronizes the
 * static structure and runs periodic jobs, and one refreshes change ticks and dynamic elements.
 * StartDriver checks the key and licenses, creates the driver and synchronizes the structure;
 * StopDriver marks elements stopped, synchronizes and then disposes the driver. In light mode
 * items are not looked up in the scheme tree but in per-device mirrors, which are built from each
 * dynamic group element's XML description of its children. ProcessingItems is the lock shared by
 * registration and the item timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
 
using AlvaVio.MasterOpc.Common;
using System.Windows.Forms;
using System.IO;
using ALVAVIOSystem.Library;
using MasterOpc.Configurator;
using DarkGray.Opc.Hard;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Summary description for Processing.
	/// </summary>
	public abstract class Processing : IDisposable, DarkGray.OpcServer.IProcessing, DarkGray.Opc.Hard.IHdaProcessing, MasterOpc.Engine.IProcessing
    {
		/// <summary>
		/// The wrapped handlers are kept in fields so Dispose can unsubscribe exactly the delegates
		/// that were added.
		/// </summary>
		private EventHandler timerHandler;
		private EventHandler checkTimerHandler;
		private EventHandler synchroTimerHandler;

		private Timer timer = DarkGray.OpcServer.InteractiveThreadHlp.CreateTimerInThread("Main");
		private Timer checkTimer = DarkGray.OpcServer.InteractiveThreadHlp.CreateTimerInThread("Main");
		private Timer synchroTimer = DarkGray.OpcServer.InteractiveThreadHlp.CreateTimerInThread("Main");
		/// <summary>
		/// Position in the diagnostics logger's error messages, passed by reference to
		/// GetNewErrorMessages; it starts at -1.
		/// </summary>
		long lastErrorMessageIndex = -1;

		private IDriver runtimeDriver;
		private ProcessingItems _processingItems;
		private DynamicDriverItems dynamicDriverItems = new DynamicDriverItems();
		private DriverItems2 _DriverItems2;

		/// <summary>
		/// Гравная директорий конфигурации
		/// </summary>
		public abstract ISchemeElement Root { get; }
		public abstract ILogging Logger { get; }
		/// <summary>
		/// Создание экземпляра драйвера
		/// </summary>
		public abstract IDriver NewDriver();
		/// <summary>
		/// Главный узелок
		/// </summary>
		public abstract MasterOpc.Engine.ICore Core { get; }

		/// <summary>
		/// Moment of the last successful start, compared with a license's RuntimeInterval in
		/// CheckLicense.
		/// </summary>
		DateTime lastStart = DateTime.UtcNow;

		/// <summary>
		/// Shared by every SynchronizeStatic call through SingleEntrant.
		/// </summary>
		EntrantInfo structureSynchronize_Entrant = new EntrantInfo();
		/// <summary>
		/// Pass counter for LightSynchronizeDynamic: each pass increments it and stamps every
		/// mirror it sees, so mirrors left with an older value are removed.
		/// </summary>
		int WayMarker = 1;


		/// <summary>
		/// Light-mode mirrors keyed by the full name of the dynamic group's source scheme element;
		/// lookups use the first part of an item's full name as the key.
		/// </summary>
		internal Dictionary<string,DeviceMirror> deviceMirrors = new Dictionary<string, DeviceMirror>();

		/// <summary>
		/// What light mode knows about one device: its items and aggregates built from the last
		/// parsed description.
		/// </summary>
		public class DeviceMirror
		{
			public long WayMarker;
			

			/// <summary>
			/// Compared with the element's ChangeTick in CheckAndRebuildMirror; the mirror is
			/// rebuilt whenever the two differ, so this starting value makes the first pass rebuild
			/// unless the ticks happen to match.
			/// </summary>
			public long DescriptionChangeTick = -666;
			/// <summary>
			/// Keyed by item full name, e.g. the device name combined with an element's
			/// DisplayName.
			/// </summary>
			public readonly Dictionary<string,LightProcessingItem> DriverItems = new Dictionary<string, LightProcessingItem>();
			/// <summary>
			/// Keyed by the full name of the parent whose children carry an AggregateId.
			/// </summary>
			public readonly Dictionary<string, RegisteredAggregates> DriverAggregates = new Dictionary<string, RegisteredAggregates>();
			
			public FixedPersistElement[] Elements = MetaTech.Library.Array<FixedPersistElement>.Empty;
		}


        private PeriodicExecutor periodicExecutor = new PeriodicExecutor();
        private LifetimeLogger lifetimeLogger = new LifetimeLogger();
		public Processing()
		{
			// Each tick handler is wrapped by a time-measure helper under a label before it is
			// attached.
			timerHandler = SoftTech.Diagnostics.TimeMeasureHlp.MakeTimeMeasureWrapper("Processing.UpdateSubscribePeriod и сброс данных по подписке", timer_Tick);
			timer.Tick += timerHandler;

			// Интервал таймера подписок
			timer.Interval = (int)MasterOpc_BuildConfig_Defaults.ProcessingInterval.TotalMilliseconds;
			timer.Enabled = true;

			checkTimerHandler = SoftTech.Diagnostics.TimeMeasureHlp.MakeTimeMeasureWrapper("Processing.SynchronizeStatic", checkTimer_Tick);
			checkTimer.Tick += checkTimerHandler;

			// Интервал глобального таймера
			checkTimer.Interval = (int)MasterOpc_BuildConfig_Defaults.ProcessingGlobalInterval.TotalMilliseconds;
			checkTimer.Start();


			synchroTimerHandler = SoftTech.Diagnostics.TimeMeasureHlp.MakeTimeMeasureWrapper("Processing.UpdateChangeTicks и SynchronizeDynamic", synchroTimer_Tick);
			synchroTimer.Tick += synchroTimerHandler;
			synchroTimer.Interval = (int)MasterOpc_BuildConfig_Defaults.ProcessingSynchroInterval.TotalMilliseconds;
			synchroTimer.Start();

            lifetimeLogger.Start();
            // These jobs only run from checkTimer_Tick, so how often they actually run depends on
            // the global timer interval.
            periodicExecutor.Register(delegate(object c) { lifetimeLogger.Alive(); }, TimeSpan.FromMinutes(5));
            periodicExecutor.Register(delegate(object c) { ExitIfOutOfMemory(); }, TimeSpan.FromMinutes(1));
		}

		private void checkTimer_Tick(object sender, EventArgs e)
		{
			// Static synchronization needs a running driver, because SynchronizeStatic asks
			// RuntimeDriver for its IDriverElement service.
			if (this.RuntimeDriver != null)
			{
				SynchronizeStatic();
			}
	
			
			// When runtime mode is off, a running driver is stopped; StopDriver does nothing if
			// none is running.
			if (!DarkGray.Working.Runtime.RuntimeMode)
			{
				StopDriver();				
			}

            periodicExecutor.ExecuteAll();
		}

		public IDriver RuntimeDriver
		{
			get
			{
				return this.runtimeDriver;
			}
		}

		public DynamicDriverItems DynamicDriverItems
		{
			get 
			{ 
				return dynamicDriverItems;
			}
		}
        /// <summary>
        /// Returns null when the element has no dynamic adapter.
        /// </summary>
        public IElementCollection GetDynamicChilds(ISchemeElement element)
        {
        
            DynamicDriverItemAdapter dynamicItem = this.DynamicDriverItems.Find(element);
            if (dynamicItem != null)
            {
                return dynamicItem.Elements;
            }
            return null;
        }

		public ProcessingItems ProcessingItems
		{
			get 
			{ 
				// Created on first access, with this instance as its owner.
				if (_processingItems != null)
					return _processingItems;
				else
					_processingItems = new ProcessingItems(this);
				return _processingItems;
			}
		}

		/// <summary>
		/// HDA registration: light mode resolves the id in the device mirrors; otherwise the scheme
		/// element is found by full name. An element that exists but is not marked as an HDA item
		/// yields null.
		/// </summary>
		public IHdaProcessingItem RegisterItem(IHdaClientItem client)
		{
			string fullname = client.Id;
			if (this.Core.IsLightMode) 
				return this.GetLightProcessingItem(fullname);

			 
			ISchemeElement item = SchemeElementHlp.GetChildByFullName(this.Root, fullname);
			if (item != null && !item.Data.IsHdaItem) return null;
			IHdaProcessingItem ret;
			
			// AddOrFind runs under the same lock that timer_Tick holds while iterating.
			lock (this.ProcessingItems)
			{
				ret = this.ProcessingItems.AddOrFind(item);
			}
			return ret;	

		}


		/// <summary>
		/// Splits the full name, uses its first part as the mirror key, then looks up the whole
		/// name. It throws when the device or the item is missing; a missing item within a known
		/// device gives a different message.
		/// </summary>
		private LightProcessingItem GetLightProcessingItem(string fullname)
		{
			string[] parts = SchemeElementHlp.SplitFullName(fullname);
			if (parts.Length > 0 && this.deviceMirrors.ContainsKey(parts[0]))
			{
				DeviceMirror mirror = this.deviceMirrors[parts[0]];
				LightProcessingItem litem;
				if (mirror.DriverItems.TryGetValue(fullname, out litem))
				{
					return litem;
				}
				else
				{
					throw new Exception(string.Format("нет processing item-а с именем '{0}'", fullname));
				}
			}
			else
			{
				throw new Exception(string.Format("в драйвере нет прибора для переменной '{0}'", fullname));	
			}			
		}

		/// <summary>
		/// Light mode returns the aggregates built for this name, or an empty set when a known
		/// device has none registered under it. Otherwise each child with an AggregateId property
		/// is registered, keyed by that id. A duplicate id makes Add throw: the error is traced and
		/// the first mapping is kept. A value that cannot be cast to int is handled the same way.
		/// </summary>
		public IHdaRegisteredAggregates RegisterAggregates(IHdaClientItem client)
		{
			if (this.Core.IsLightMode) 
			{
				string fullname = client.Id;
				string[] parts = SchemeElementHlp.SplitFullName(fullname);
				if (parts.Length > 0 && this.deviceMirrors.ContainsKey(parts[0]))
				{
					DeviceMirror mirror = this.deviceMirrors[parts[0]];
					RegisteredAggregates ra;
					if (mirror.DriverAggregates.TryGetValue(fullname, out ra))
					{
						return ra;
					}
					else
					{
						return new RegisteredAggregates(new Dictionary<int, IHdaProcessingItem>());
					}
				}
				else
				{
					throw new Exception(string.Format("в драйвере нет прибора для переменной '{0}'", fullname));	
				}			
			}


			ISchemeElement el = SchemeElementHlp.GetChildByFullName(this.Root, client.Id);
			System.Collections.Generic.Dictionary<int, IHdaProcessingItem> children = new Dictionary<int, IHdaProcessingItem>();
			foreach (ISchemeElement child in el.TreeElement.ChildElements)
			{
				Property prop = PropertiesHlp.FindProperty(child.Data.Properties, "AggregateId");
				if (prop != null)
				{
					try
					{
						IHdaProcessingItem hi;
						lock (this.ProcessingItems)
						{
							hi = this.ProcessingItems.AddOrFind(child);
							children.Add((int)prop.Value, hi);
						}
					}
					catch (Exception x)
					{
						MetaTech.Library.TraceHlp2.WriteException(x);
					}
				}
			}
			return new RegisteredAggregates(children);
		}

		public class RegisteredAggregates : IHdaRegisteredAggregates
		{
			Dictionary<int, IHdaProcessingItem> aggregates;

			public RegisteredAggregates(Dictionary<int, IHdaProcessingItem> aggregates)
			{
				this.aggregates = aggregates;
			}

			#region IHdaRegisteredAggregates Members

			/// <summary>
			/// Returns null for an aggregate id that was not registered.
			/// </summary>
			public IHdaProcessingItem this[int aggregate]
			{
				get
				{
					IHdaProcessingItem item;
					if (aggregates.TryGetValue(aggregate, out item))
					{
						return item;
					}
					else
					{
						return null;
					}

				}
			}           

			#endregion
		}
		/// <summary>
		/// Exception вызванный отсутствием ключа
		/// </summary>
		public class KeyException : Exception
		{
			/// <summary>
			/// Конструктор
			/// </summary>
			public KeyException() : base("Не найден электронный ключ защиты")
			{
			}
		}
		/// <summary>
		/// Ошкибка проверки валидности
		/// </summary>
		public class ConstraintError
		{
			/// <summary>
			/// Pairs a rejected license with the reason it was rejected, so CheckLicense can report
			/// it in the merged message.
			/// </summary>
			public MasterOpc.Engine.ILicenseConstraint license;
			public string Error;
			public ConstraintError(MasterOpc.Engine.ILicenseConstraint license, string error)
			{
				this.license = license;
				this.Error = error;
			}
		}

		/// <summary>
		/// Exception вызванный ошибками при проверки лицензии
		/// </summary>
		public class CheckException : Exception
		{
			/// <summary>
			/// Конструктор
			/// </summary>
			public CheckException(string message) : base(message)
			{
			}
		}
        /// <summary>
        /// Runs only when a sign key is configured. Licenses are tried in order, and the first one
        /// that passes every check accepts the run. A failed check records a reason and moves to
        /// the next license. If none passes, all reasons are merged into one CheckException, e.g.
        /// "Лицензия 'A(a)': reason, Лицензия 'B(b)': reason" after the leading text.
        /// </summary>
        public void CheckLicense()
        {
            if (!StringHlp.IsEmpty(MasterOpc_BuildConfig.SignKey))
            {
                ArrayList errors = new ArrayList();
                bool isGood = false;
                foreach (MasterOpc.Engine.ILicenseConstraint lc in this.Core.LicenseConstraints.Licences)
                {

                    if (this.Core.DriverInfo.DriverFactoryName != lc.DriverName)
                    {
                        errors.Add(new ConstraintError(lc, "Лицензия от другого драйвера"));
                        continue;
                    }
                    // DateTime.MaxValue, TimeSpan.MaxValue and Int32.MaxValue each mean that the
                    // limit is not set.
                    if (lc.ExpireDate != DateTime.MaxValue && lc.ExpireDate < DateTime.UtcNow)
                    {
                        errors.Add(new ConstraintError(lc, "Истекло время действия лицензии"));
                        continue;
                    }
                    // StartDriver calls this before runtimeDriver is assigned, so there IsRunTime
                    // is false and this condition is skipped.
                    if (lc.RuntimeInterval != TimeSpan.MaxValue && IsRunTime && (lastStart + lc.RuntimeInterval) < DateTime.UtcNow)
                    {
                        errors.Add(new ConstraintError(lc, "Превышено время непрерывной работы runtime-а"));
                        continue;
                    }
                    // Example: a limit of 100 elements with 150 in the scheme rejects the license.
                    if (lc.SchemeElementCount != Int32.MaxValue && lc.SchemeElementCount < this.Core.SchemeStatInfo.ElementCount)
                    {
                        errors.Add(new ConstraintError(lc, "Превышено общее кол-во элементов"));
                        continue;
                    }
                    // Here ok becomes true when a category limit is exceeded, which rejects this
                    // license. A license whose categories all stay within limits, or which has no
                    // categories, is accepted.
                    bool ok = false;
                    foreach (MasterOpc.Engine.ILicenseConstraintBySchemeCategory catcns in lc.SchemeCategories)
                    {
                        MasterOpc.Engine.ISchemeCategoryStatInfo cat = this.Core.SchemeStatInfo.FindCategoryByName(catcns.Name);
                        if (cat != null && catcns.ElementCount < cat.Count)
                        {
                            errors.Add(new ConstraintError(lc, string.Format("Превышено кол-во элементов категории {0}({1})", cat.DisplayName, cat.Name)));
                            ok = true;
                            break;
                        }
                    }
                    if (!ok)
                    {
                        isGood = true;
                        break;
                    }
                }

                if (!isGood)
                {

                    System.Text.StringBuilder mergedError = new System.Text.StringBuilder();
                    mergedError.Append("Не найдена лицензия.  ");
                    int cntr = 0;
                    foreach (ConstraintError err in errors)
                    {
                        if (cntr > 0)
                            mergedError.Append(", ");
                        mergedError.AppendFormat("Лицензия '{0}({1})': {2}", err.license.DisplayName, err.license.Name, err.Error);
                        cntr++;
                    }
                    throw new CheckException(mergedError.ToString());
                }
            }


        }
		/// <summary>
		/// Order matters: runtime mode is checked first, then the driver is created, then the
		/// license is checked, and only then is runtimeDriver assigned. A null driver returns
		/// without logging success. Once runtimeDriver is set, a later exception is only logged and
		/// IsRunTime stays true.
		/// </summary>
		public void StartDriver()
		{
            if (runtimeDriver != null) // вложенные старты драйвера тут не нужны
                return;
            try
            {
                Logger.AddMessage("Стартуем драйвер");
                if (!DarkGray.Working.Runtime.RuntimeMode)
                {
                    throw new KeyException();
                }
                IDriver driver = NewDriver();
                if (driver == null)
                {
                    return;
                }

                
                CheckLicense();                 

                this.runtimeDriver = driver;

			
                var staticList = DriverStructurer.GetAllElementInfos(this.Root, false);
                var startableElements = DriverStructurer.GetAllStartableElements(staticList);
                // Elements flagged IsPermanentStarted are marked started before the first
                // synchronization, so the structurer sees them as started.
                foreach (ISchemeElement element in startableElements)
                { 
                     if (element.Data.IsPermanentStarted) element.Data.IsStarted = true;
                }
                // Static synchronization runs both before and after the dynamic pass.
                this.SynchronizeStatic();
                this.SynchronizeDynamic();
                this.SynchronizeStatic();
                {
                    // ChangeTickManager.Check is run 20 times in a row before the start time is
                    // recorded.
                    for (int i = 0; i < 20; i++)
                    {
                        UpdateChangeTicks();
                    }
                    // старт драйвера
                    lastStart = DateTime.UtcNow;
                    
                    Logger.AddMessage("Драйвер успешно стартовал");
                }
            }
            catch (CheckException x)
            {
                Logger.AddMessage(string.Format("Ошибка при старте драйвера - '{0}'", (object[])ExceptionHlp.GetInnersMessages(x)));
            }
            catch (KeyException x)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Ошибка при старте драйвера - '{0}'", (object[])ExceptionHlp.GetInnersMessages(x)));
                Logger.AddMessage(string.Format("Ошибка при старте драйвера - '{0}'", (object[])ExceptionHlp.GetInnersMessages(x)));
            }
            catch (Exception x)
            {
                MetaTech.Library.TraceHlp2.WriteException(x);
                Logger.AddMessage(string.Format("Ошибка при старте драйвера - '{0}'", (object[])ExceptionHlp.GetInnersMessages(x)));
            }
		}
        /// <summary>
        /// Created lazily with this instance as owner; it maps scheme elements to driver element
        /// info.
        /// </summary>
        public IDriverItems DriverItems2
        {
            get
            {
                if (_DriverItems2 == null)
                {
                    _DriverItems2 = new DriverItems2(this);
                }
                return _DriverItems2;
            }
        }

		/// <summary>
		/// Elements are marked not started and synchronized while the driver is still set, because
		/// SynchronizeStatic reads RuntimeDriver. The driver is disposed only after that, and it
		/// does nothing when no driver is running.
		/// </summary>
		public void StopDriver()
		{
            if (this.runtimeDriver != null)
            {

                this.Logger.AddMessage("Останавливаем драйвер");
                System.Diagnostics.Trace.WriteLine("Останавливаем драйвер");
                var staticList = DriverStructurer.GetAllElementInfos(this.Root, true);
                var startableElements = DriverStructurer.GetAllStartableElements(staticList);
                foreach (MasterOpc.Configurator.ISchemeElement element in startableElements)
                {
                    element.Data.IsStarted = false;
                }
                this.SynchronizeStatic();
                this.DriverItems2.Remove(this.Root); // the root maps onto the driver itself, so its entry goes with it
                this.runtimeDriver.Dispose();
                this.runtimeDriver = null;
                System.Diagnostics.Trace.WriteLine("Драйвер остановлен");
                this.Logger.AddMessage("Драйвер остановлен");

            }			
		}
		/// <summary>
		/// Running means a driver instance is held; setting true or false starts or stops it.
		/// </summary>
		public bool IsRunTime
		{
			get { return this.runtimeDriver != null;}
			set
			{
				if (value)
				{
					StartDriver();
				}
				else
				{
					StopDriver();
				}     
			}
		}
		/// <summary>
		/// Returns null when the scheme element has no driver entry; otherwise it returns the
		/// requested service of its driver element.
		/// </summary>
		public object FindDriverElement(object schemeElement, Type serviceType)
		{
            IDriverElementInfo driverElementInfo = this.DriverItems2.Find(schemeElement);
            if (driverElementInfo == null)
            {
                return null;
            }
            return ServiceHlp.FindService(driverElementInfo.DriverElement, serviceType);
		}

		#region IDisposable Members

		/// <summary>
		/// Stops the driver before the timers go away. Nulling each timer makes a second Dispose
		/// skip it, and StopDriver is already a no-op then.
		/// </summary>
		public void Dispose()
		{
            lifetimeLogger.Stop();
			this.StopDriver();
			if (timer != null)
			{
				timer.Tick -= this.timerHandler;
				timer.Dispose();
				timer = null;
			}

			if (synchroTimer != null)
			{
				synchroTimer.Tick -= this.synchroTimerHandler;
				synchroTimer.Dispose();
				synchroTimer = null;
			}

			if (checkTimer != null)
			{
				checkTimer.Tick -= this.checkTimerHandler;
				checkTimer.Dispose();
				checkTimer = null;
			}
		}

		#endregion

		private void UpdateChangeTicks()
		{
			ChangeTickManager.Check();
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			// Holds the registration lock for the whole pass, so no item can be added while items
			// are iterating.
			lock (this.ProcessingItems)
			{
				foreach (HdaProcessingItem item in this.ProcessingItems)
				{
					item.OnTimer();
				}
			}
		}

		/// <summary>
		/// Scans the error messages logged since the last check and kills the current process if
		/// any mentions OutOfMemoryException.
		/// </summary>
		private void ExitIfOutOfMemory()
		{
			if (Array.Exists(SoftTech.Diagnostics.Logger.Current.GetNewErrorMessages(ref lastErrorMessageIndex), delegate(SoftTech.Diagnostics.Logging.Log.Message msg) { return msg.Text.Contains("OutOfMemoryException"); }))
			{
				MetaTech.Library.TraceHlp2.Write("Обнаружено исключение OutOfMemoryException. Убиваем себя :-( ...");
				System.Diagnostics.Process.GetCurrentProcess().Kill();
			}
		}

		private void synchroTimer_Tick(object sender, EventArgs e)
		{
			using (SoftTech.Diagnostics.MultiPeriodTimeMeasurer.Default.Measurer("Processing.UpdateChangeTicks")) UpdateChangeTicks();
			using (SoftTech.Diagnostics.MultiPeriodTimeMeasurer.Default.Measurer("Processing.SynchronizeDynamic"))SynchronizeDynamic();
		}
		/// <summary>
		/// In light mode only the device mirrors are refreshed. Otherwise the structurer syncs
		/// dynamic elements, then every adapter checks for updates.
		/// </summary>
		private void SynchronizeDynamic()
		{
			if (this.Core.IsLightMode)
			{
				this.LightSynchronizeDynamic();
				return;
			}
			DriverStructurer.SynchronizeDynamicElements(this.DriverItems2, this.DynamicDriverItems, this.ProcessingItems, this.IsRunTime);

			foreach (DynamicDriverItemAdapter adapter in this.dynamicDriverItems.Table.Values)
			{
				adapter.CheckUpdates();
			}
		}
		[Obsolete]
		static private string MapPath(string filename)
		{
			return Path.Combine(Application.StartupPath, filename);
		}
		#region IProcessing Members

		/// <summary>
		/// OPC registration: the OPC item is advised to the light item or to the scheme-backed
		/// item. Advise happens outside the ProcessingItems lock.
		/// </summary>
		DarkGray.OpcServer.IProcessingItem DarkGray.OpcServer.IProcessing.RegisterItem(DarkGray.OpcServer.IOpcItem item)
		{
		
			string fullname = item.GetFullName();
			if (this.Core.IsLightMode)
			{
                LightProcessingItem li = this.GetLightProcessingItem(fullname);
				li.AdviseItem(item);
                return li; 
			}
			
			ISchemeElement el = SchemeElementHlp.GetChildByFullName(this.Root, fullname);
			HdaProcessingItem hi;
			lock (this.ProcessingItems)
			{
				hi = this.ProcessingItems.AddOrFind(el);
			}
			hi.AdviseItem(item);
            return hi; 
		}

		#endregion

		/// <summary>
		/// Mark-and-sweep over device mirrors. Example: mirrors A and B exist, and this pass finds
		/// only A. WayMarker goes from 5 to 6, A is stamped 6 and B keeps 5, so B is removed.
		/// Outside runtime no elements are found and every mirror is removed.
		/// </summary>
		private void LightSynchronizeDynamic()
		{
			// перечисление готовых обновляемых элементов для синхронизации
			List<IDriverElementInfo> updatableElements = new List<IDriverElementInfo>();
			if (this.IsRunTime)
			{
				
				foreach (IDriverElementInfo info in this.DriverItems2.All)
				{
					AlvaVio.MasterOpc.Common.IDynamicGroupElement updatableElement = 
						ServiceHlp.FindService<AlvaVio.MasterOpc.Common.IDynamicGroupElement>(info.DriverElement);
					// Only driver elements that offer IDynamicGroupElement and come from a scheme
					// element get a mirror.
					if (updatableElement != null && info.SourceElement is ISchemeElement)
					{
						updatableElements.Add(info);
					}
				}
			}

			++this.WayMarker;
			// перепись или обновление
			foreach (IDriverElementInfo info in updatableElements)
			{
				AlvaVio.MasterOpc.Common.IDynamicGroupElement element = ServiceHlp.FindService<AlvaVio.MasterOpc.Common.IDynamicGroupElement>(info.DriverElement);
				string name = SchemeElementHlp.GetFullName(info.SourceElement as ISchemeElement);

				DeviceMirror mirror;
				// A mirror is created on first sight; because it has never been built, the rebuild
				// below parses its description.
				if (this.deviceMirrors.ContainsKey(name))
				{
					mirror = this.deviceMirrors[name];
				}
				else
				{
					mirror = new DeviceMirror();
					this.deviceMirrors[name] = mirror;
				}

				this.CheckAndRebuildMirror(name, mirror, element);
				
				mirror.WayMarker = WayMarker;
			}

			// удаление не надействитульных
			{
				// Keys are collected first because removing entries while enumerating the
				// dictionary would throw.
				List<string> removeList = new List<string>();
				foreach (var m in this.deviceMirrors)
				{
					if (m.Value.WayMarker != this.WayMarker)
					{
						removeList.Add(m.Key);
					}
				}
				foreach(var itemToRemove in removeList)
				{
					this.deviceMirrors.Remove(itemToRemove);
				}
			}

		}

		/// <summary>
		/// Rebuilds only when ChangeTick differs from the stored one. An empty description yields
		/// no children. Otherwise the XML is deserialized as one FixedPersistElement and its
		/// Elements become the children, while the root itself is not built. On failure the error
		/// is traced, Elements is kept, and the maps keep whatever Build added before the error.
		/// </summary>
		private void CheckAndRebuildMirror(string name, DeviceMirror mirror, AlvaVio.MasterOpc.Common.IDynamicGroupElement element)
		{
			IDriverElement driverElement = (IDriverElement)element;
			if (element.ChangeTick == mirror.DescriptionChangeTick)
			{
				// ничего не поменялось
				return;
			}

			try
			{
				string xml = element.ChildElementsDescription;

				FixedPersistElement[] children;
				if (string.IsNullOrEmpty(xml))
				{
					children = MetaTech.Library.Array<FixedPersistElement>.Empty;
				}
				else
				{
					using (StringReader srd = new StringReader(xml))
					{
						System.Xml.XmlReaderSettings xmlSettings = new System.Xml.XmlReaderSettings();
						// Turning off character checking lets the reader accept characters that
						// are outside the XML character range.
						xmlSettings.CheckCharacters = false;
						using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(srd, xmlSettings))
						{
							System.Xml.Serialization.XmlSerializer ser = new System.Xml.Serialization.XmlSerializer(typeof(FixedPersistElement));
							children = ((FixedPersistElement)ser.Deserialize(reader)).Elements;
						}
					}
				}

				//Build
				// anew, so the items of children that are gone no longer resolve
				mirror.DriverItems.Clear();
				mirror.DriverAggregates.Clear();
				// Build fills the mirror's dictionaries, keyed under this device name.
				this.Build(name, driverElement, children, 
					mirror.DriverItems, mirror.DriverAggregates);

				mirror.Elements = children;
			}
			catch(Exception x)
			{
				MetaTech.Library.TraceHlp2.WriteException(new Exception(string.Format("Build mirror '{0}'", name), x));
			}

			// The tick is recorded even after a failure, so the same description is not parsed
			// again until ChangeTick changes.
			mirror.DescriptionChangeTick = element.ChangeTick;


		}

		/// <summary>
		/// Recursive. Every element gets a LightProcessingItem under its parent driver element, so
		/// that non-items can still act as parents. Only elements flagged as HDA or DA items are
		/// published by name. Runtime properties become child items, e.g. property Scale of item T1
		/// becomes an item at T1's name combined with Scale. Children with an AggregateId are
		/// grouped under parentName.
		/// </summary>
		private void Build(
			string parentName,
			IDriverElement parent,
			FixedPersistElement[] elements,
			Dictionary<string,LightProcessingItem> items,
			Dictionary<string,RegisteredAggregates> aggregates)
		{
			Dictionary<int, IHdaProcessingItem> aggregateItems = new Dictionary<int,IHdaProcessingItem>();

			foreach (FixedPersistElement el in elements)
			{
				// Each light item is built from the element's Kind and the unit text found by
				// FindMeasuringUnit.
				IElementOptions options = new LightElementOptions(el.Kind);
				string name = SchemeElementHlp.CombineFullName(parentName, el.DisplayName);
				LightProcessingItem driverItem = LightProcessingItem.MakeItem(parent, options, this.FindMeasuringUnit(el));

				int aggregateId = this.FindAggregateId(el);

				if (IsItem(el))
				{
					items[name] = driverItem;
				}

				// An AggregateId of -1 means none; a later element with the same id replaces the
				// earlier one.
				if (aggregateId != -1)
				{
					aggregateItems[aggregateId] = driverItem;
				}

				Build(name, driverItem.DriverElement, el.Elements, items, aggregates);

				foreach (PersistPropertyDescription property in el.PersistProperties)
				{
					// IsRuntime is a string, compared with "true" ignoring case; the child item
					// gets an empty unit.
					if (string.Compare(property.IsRuntime, "true", true) == 0)
					{
						IElementOptions optionsProp = new LightElementOptions(property.Name);
						LightProcessingItem driverItemProp = LightProcessingItem.MakeItem(driverItem.DriverElement, optionsProp, "");
						string nameProp = SchemeElementHlp.CombineFullName(name, property.Name);
						items[nameProp] = driverItemProp;
					}
				}
			}

			// A parent gets an aggregates entry only if at least one child has an AggregateId.
			if (aggregateItems.Count > 0)
				aggregates[parentName] = new RegisteredAggregates(aggregateItems);
		}

		/// <summary>
		/// Returns the first AggregateId default value parsed as int, or -1 when absent; a
		/// non-numeric value makes int.Parse throw.
		/// </summary>
		private int FindAggregateId(FixedPersistElement element)
		{
			foreach (PersistPropertyDescription t in element.PersistProperties)
			{
				if (t.Name == "AggregateId")
				{
					return int.Parse(t.DefaultValue);
				}
			}
			return -1;
		}

		/// <summary>
		/// True when any property with StandartKind IsHdaItem or IsDaItem has a default of "true",
		/// ignoring case.
		/// </summary>
		private bool IsItem(FixedPersistElement element)
		{
			foreach (PersistPropertyDescription t in element.PersistProperties)
			{
				if (t.StandartKind == "IsHdaItem" && string.Compare(t.DefaultValue,"true",true) == 0)
				{
					return true;
				}
				if (t.StandartKind == "IsDaItem" && string.Compare(t.DefaultValue,"true",true) == 0)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Returns the default value of the first property whose OpcId is "100", or an empty
		/// string.
		/// </summary>
		private string FindMeasuringUnit(FixedPersistElement element)
		{
			foreach (PersistPropertyDescription t in element.PersistProperties)
			{
				if (t.OpcId == "100")
				{
					return t.DefaultValue;
				}
			}
			return "";
		}

		/// <summary>
		/// When entrant.IsRunning is false, the call returns without synchronizing. Otherwise all
		/// element infos are passed to the structurer together with the driver's IDriverElement
		/// service.
		/// </summary>
		private void SynchronizeStatic()
		{
			using (SingleEntrant entrant = new SingleEntrant(structureSynchronize_Entrant))
			{
				if (!entrant.IsRunning)
					return;
				var elements = DriverStructurer.GetAllElementInfos(this.Root, true); 
				// During StopDriver the structurer is given the current state, with elements already
				// marked as not started.
				DriverStructurer.SynchronizeElements(elements, ((IDriverElement)ServiceHlp.GetService(this.RuntimeDriver, typeof(IDriverElement))), this.ProcessingItems, this.DriverItems2, this.Logger);
			}
		}
	}
}
