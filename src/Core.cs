/*
 * Central server object that creates its subsystems lazily and ties them together: logger, config,
 * schemer, driver factory, processing, design core and the GUI form. The constructor sets the
 * runtime flag, starts the tray icon, optionally loads remoting and an external synchronizer,
 * starts a 10-second timer and registers state-saver items. The browse tree is rebuilt from a
 * snapshot of the scheme root and its change tick, and syncObject guards the snapshot fields
 * shared between the UI thread and callers of GetTreeSpaceThreadSafe. The root description is read
 * or generated once and passed through an embedded XSLT, while a static flag keeps a tray
 * animation thread running until it is done. GUI work and Invoke calls are routed through
 * DesignCore, and scheme libraries are looked up in the driver description first and then in the
 * libraries folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using System.Threading;

using MetaTech.Library;
using SoftTech.Diagnostics;

using DarkGray.OpcServer;
using AlvaVio.MasterOpc.Common;
using MasterOpc.Engine;
using MasterOpc.Configurator;

using MasterOpc.Processing.DriverDummy;

using ALVAVIOSystem.Library;
using ALVAVIOSystem.Library.Xml;
using System.Diagnostics;
using StorageBrowseTreeSpace = MasterOpc.Processing.LightBrowseTreeSpace;


namespace MasterOpc.Processing
{
    /// <summary>
    /// Task #1111
    /// 
    /// Одновременный доступ к формам 
    /// (например можно нечаянно открыть сразу 2 окошка очень быстро)
    /// может вызвать падение.
    /// Поэтому ShowGui только показывает форму,
    /// а остальные действия выполняются через dispatcher пользовательского интерфейса.
    /// 
    /// Task #1942. UI интерфейс сервера (C#)
    /// Вызовы "из формы в ядро" идут не прямо в объекты ядра,
    /// а через IDesignCore.
    /// </summary>
    public class Core : ICore, ICommonCore, IDisposable, ISchemeLibraryManager
    {
        /// <summary>
        /// Shared by every Core instance because it is static. StartAnimationThread sets it to 2 to
        /// mark the animation thread as running, and the RootDescription getter sets it back to 0,
        /// which ends that thread's loop.
        /// </summary>
        private static int animationState = 0;
        /// <summary>
        /// Created by reflection in the constructor and left null when the synchronizer assembly
        /// cannot be found. StopAllProcesses and Dispose dispose it and set it back to null.
        /// </summary>
        private IDisposable externalSynchronizer = null;
        private TrayIconStarter trayStarter = null;
        /// <summary>
        /// Holds the objects returned by StateSaver.Current.RegisterItem for the tree generation
        /// and the scheme, so that StopAllProcesses and Dispose can unregister them.
        /// </summary>
        private List<object> stateSaverItems = new List<object>();

        /// <summary>
        /// True only while the Schemer getter runs SchemerFactory.GetSchemer, so code reached from
        /// that factory call can see through IAMLOAD that the scheme is still loading.
        /// </summary>
        public bool _iamload;

        public enum Mode
        {
            Runtime,
            Design
        }

        public static string StandardLibrariesFolderName = "ServerLibraries";

        /// <summary>
        /// The order matters: Processing.IsRunTime creates the InternalProcessing instance, and
        /// ShowTrayIcon creates DesignCore before the external synchronizer receives it. Errors
        /// from remoting or the synchronizer are traced and the constructor carries on.
        /// </summary>
        public Core(bool isRuntime)
        {
            TraceHlp.WriteArgs("new Core");

            Processing.IsRunTime = isRuntime;

            // Reading DesignCore inside ShowTrayIcon creates the single DesignCore instance that
            // the synchronizer and the GUI later share.
            ShowTrayIcon();

            // Remoting is configured only when Remote.config exists next to the executable. A bad
            // file is traced rather than stopping startup.
            if (File.Exists(MapPath("Remote.config")))
            {
                try
                {
                    TraceHlp.WriteArgs(global::System.Threading.Thread.CurrentThread.GetHashCode());
                    global::System.Runtime.Remoting.RemotingConfiguration.Configure(MapPath("Remote.config"));
                }
                catch (Exception exc)
                {
                    TraceHlp.WriteException(exc);
                }
            }

            try
            {
                // Loads the type by assembly and type name without case folding and calls the
                // constructor that takes (Core, IDesignCore). The ObjectHandle it returns must be
                // unwrapped to reach the instance.
                var val = Activator.CreateInstance(
                    "MasterOpc.ExternalSynchronizing",
                     "MasterOpc.ExternalSynchronizing.ExternalSynchronizer",
                    false,
                    BindingFlags.Default,
                    null,
                    new object[]
                    {
                        this,
                        DesignCore,
                    },//аргументы Core, DesignCore
                    null,
                    null,
                    null);
                externalSynchronizer = (IDisposable)val.Unwrap();
            }
            catch (System.IO.FileNotFoundException)
            {
                // Не беда 

                // Игнорируем ошибку, если сборки нет
                // (другого способа проверить наличие сборки нет)
            }
            catch (Exception exc)
            {
                TraceHlp.WriteException(exc);
            }

            // A Windows Forms timer raises Tick on the thread that pumps its messages. Each tick
            // refreshes the root and change-tick snapshot, and it rebuilds the tree directly only
            // in light mode, which IsLightMode never reports.
            TreeSpace_checkTimer.Tick += delegate
            {
                CheckBrowseTreeSpace();
                if (IsLightMode)
                {
                    UpdateTreeSpace();
                }
            };
            // 10 seconds gives 10000 ms, matching the 10-second throttle in
            // IsBrowseTreeSpaceChanged.
            TreeSpace_checkTimer.Interval = (int)((TimeSpan.FromSeconds(10)).TotalMilliseconds);
            TreeSpace_checkTimer.Start();

            // The delegates are called whenever StateSaver saves, so they read treeGeneration and
            // Root at that moment rather than at registration time.
            stateSaverItems.Add(StateSaver.Current.RegisterItem("BrowseTreeGeneration", delegate () { return treeGeneration; }));//сохранение/загрузка
            stateSaverItems.Add(StateSaver.Current.RegisterItem("Scheme", delegate () { return GetPersistRootForSave(Root); }));//сохранение/загрузка
            StateSaver.Current.RegisterItem("ManagedHeapSize", delegate () { return GC.GetTotalMemory(forceFullCollection: false); });//сохранение/загрузка
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception inward. For example, header
        /// "H", separator " / ", an outer message "a" and an inner message "b" give "H / a / b". A
        /// null exception returns the header alone.
        /// </summary>
        private string MakeMessageFromException(string header, string separator, Exception exc)
        {
            var result = header;

            var current = exc;
            while (current != null)
            {
                result += separator + current.Message;
                current = current.InnerException;
            }

            return result;
        }

        public void AddMessage(string message)
        {
            Logger.AddMessage(message);
        }

        /// <summary>
        /// Task #1242
        /// (за основу взято из src/SatelliteAssemblyFinder.cs)
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        [Obsolete()]
        public static string MapPath(string filename)
        {
            // Path.Combine returns filename unchanged when it is already rooted. Otherwise the
            // file is resolved against the executable's folder, not the current directory.
            return System.IO.Path.Combine(Application.StartupPath, filename);
        }

        /// <summary>
        /// Always false, so every light-mode branch in this class is skipped and the storage tree
        /// space is used.
        /// </summary>
        public bool IsLightMode
        {
            [DebuggerStepThrough]
            get { return false; }
        }

        /// <summary>
        /// Creates the tray starter with the server name from the build config. StopAllProcesses
        /// and Dispose dispose it.
        /// </summary>
        private void ShowTrayIcon()
        {
            // Task #871.
            trayStarter = new TrayIconStarter(
                DesignCore,
                MasterOpc_BuildConfig.Server_Name);
            trayStarter.Start();
        }

        /// <summary>
        /// Builds a folder name from the current UTC time down to seven fractional-second digits,
        /// so repeated dumps get separate folders. It creates the folder under the startup path,
        /// asks the runtime driver and each live server to write into it, then writes the client
        /// counts. Any failure is traced and ends the dump early.
        /// </summary>
        public void DumpState()
        {
            try
            {
                var folder = string.Format("Состояние сервера. {0:yyyy.MM.dd.HH.mm.ss.fffffff}",
                    DateTime.UtcNow);

                folder = Path.Combine(Application.StartupPath, folder);

                Directory.CreateDirectory(folder);

                (Processing.RuntimeDriver as IDumping)?.Dump(folder);

                // The HistoryServers getter first removes dead or non-WeakReference entries.
                // Target is still type-tested because an object can be collected between pruning
                // and this read.
                foreach (WeakReference w in HistoryServers)
                {
                    if (w.Target is IDumping dumping)
                        dumping.Dump(folder);
                }

                foreach (WeakReference w in DataServers)
                {
                    if (w.Target is DarkGray.Opc.OpcServer server)
                        server.Dump(folder);
                }

                using (var sw = new StreamWriter(Path.Combine(folder, "Состояние.txt")))
                {
                    // Each Count read goes through the pruning getter again, so the numbers cover
                    // only servers still alive at that moment.
                    sw.WriteLine("Кол-во подключеных Da-клиентов: {0}", DataServers.Count);
                    sw.WriteLine("Кол-во подключеных Hda-клиентов: {0}", HistoryServers.Count);
                }

                Logger.AddMessage(string.Format("Состояние сервера сохранено в папку: '{0}'", folder));
            }
            catch (Exception exc)
            {
                TraceHlp.WriteException(exc);
            }
        }

        private Logger _logger;
        /// <summary>
        /// The Logger is created lazily under lock(this), so concurrent first calls share one
        /// Logger. The other lazy getters in this class do not lock.
        /// </summary>
        public Logger Logger
        {
            get
            {
                lock (this)
                {
                    if (_logger == null)
                    {
                        _logger = new Logger(this);
                    }

                    return _logger;
                }
            }
        }

        private IDriverInfo _DriverInfo;

        /// <summary>
        /// Created on first access with this Core, without locking.
        /// </summary>
        public IDriverInfo DriverInfo
        {
            get
            {
                if (_DriverInfo == null)
                {
                    _DriverInfo = new DriverInfo(this);
                }
                return _DriverInfo;
            }
        }

        private Config _config;
        /// <summary>
        /// Task #941
        /// </summary>
        public Config Config
        {
            get
            {
                if (_config == null)
                {
                    _config = Config.CreateConfig(Logger);
                }

                return _config;
            }
        }
        #region ICommonCore Members
        /// <summary>
        /// Task #1571
        /// </summary>
        IConfig ICommonCore.Config
        {
            [global::System.Diagnostics.DebuggerStepThrough]
            get { return Config; }
        }
        #endregion //ICommonCore Members

        private IPassport _passport;

        /// <summary>
        /// Created on first access. Every value comes from build-time constants, so one instance is
        /// enough.
        /// </summary>
        public IPassport Passport
        {
            get
            {
                if (_passport == null)
                {
                    _passport = new PassportImp();
                }
                return _passport;
            }
        }

        #region PassportImp Class

        /// <summary>
        /// Read-only view of the server name and OPC DA ProgId taken from MasterOpc_BuildConfig.
        /// </summary>
        private class PassportImp : IPassport
        {
            public string ServerName
            {
                get { return MasterOpc_BuildConfig.Server_Name; }
            }

            public string OpcDaServerProgId
            {
                get { return MasterOpc_BuildConfig.DaServer_ProgId; }
            }
        }

        #endregion

        private ISchemer _schemer;
        /// <summary>
        /// The flag is set just around the factory call and cleared after it. The schemer is
        /// created once and the same instance is returned afterwards.
        /// </summary>
        public ISchemer Schemer
        {
            get
            {
                if (_schemer == null)
                {
                    // Task #1826 [Проблемы с загрузкой схемы из json]
                    _iamload = true;
                    _schemer = SchemerFactory.GetSchemer(this);
                    _iamload = false;
                }

                return _schemer;
            }
        }

        // свои ошибки
        void ShowLoadingAnimation()
        {
            SysTray tray = new SysTray(null, null, null);
            tray.CreateIcon("-\\|/");
            tray.StartAnimation(500, 100);
            // Pumps messages, then waits up to 300 ms for new input, so the animated icon stays
            // responsive until the RootDescription getter sets animationState back to 0.
            while (animationState == 2)
            {
                Application.DoEvents();
                // A count of 0 with no handles makes the wait return on input messages that match
                // the wake mask, or after 300 ms, whichever comes first.
                MsgWaitForMultipleObjects(0, null, false, 300, QS_ALLEVENTS);
            }
            tray.StopAnimation();
            tray.Dispose();
        }

        /// <summary>
        /// Starts the animation thread only if none is running. animationState == 2 marks it
        /// running, and the thread loops until animationState is reset. The check and the set are
        /// not atomic.
        /// </summary>
        void StartAnimationThread(AnimationThreadProc threadProc)
        {
            if (animationState == 2)
                return;

            animationState = 2;
            // The thread is set to STA before Start, because Windows Forms objects such as the
            // tray icon expect a single-threaded apartment and the apartment cannot be changed
            // after the thread starts.
            Thread thread = new Thread(new ThreadStart(threadProc));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        [DllImport("user32.dll")]
        static extern int MsgWaitForMultipleObjects(int nCount, IntPtr[] pHandles, bool bWaitAll, UInt32 dwMilliseconds, UInt32 dwWakeMask);
        /// <summary>
        /// Wake mask that lets MsgWaitForMultipleObjects return on any kind of queued input.
        /// </summary>
        const UInt32 QS_ALLEVENTS = 0x01FF;
        delegate void AnimationThreadProc();

        private RootDescription _rootDescription = null;
        /// <summary>
        /// Loads the description once. The raw text comes from Description.str, or from the
        /// driver's generator and is then written to that file. The text is transformed by the
        /// embedded AddGroups.xsl, or taken from the DescriptionAddGroups.str cache, and then
        /// parsed. Once either file exists, later loads read the file instead of asking the driver.
        /// </summary>
        public RootDescription RootDescription
        {
            get
            {
                if (_rootDescription == null)
                {
                    // The animation is shown while the description is loaded and transformed.
                    // animationState is reset on both the success and the exception path.
                    StartAnimationThread(new AnimationThreadProc(ShowLoadingAnimation));

                    try
                    {
                        string from;
                        // description is a field, so after a failed transform or parse the next
                        // call reuses the text already read instead of reading Description.str
                        // again.
                        if (description == null)
                        {
                            from = Core.MapPath("Description.str");
                            if (File.Exists(from))
                            {
                                description = File.ReadAllText(from);
                            }
                            else
                            {
                                description = Generator.Description;
                                File.WriteAllText(from, description);
                            }
                            // descriptionfull keeps the untouched text, and the library lookups
                            // below parse it with the namespaced types. Only the working copy is
                            // altered for the XSLT step.
                            descriptionfull = description;
                            description = description.Replace("xmlns", "qqqqqqqxmlns");
                        }

                        var xslName = "AddGroups.xsl";
                        Type resourcesType = typeof(MasterOpc.Processing.Resources.DummyResources);
                        // GetManifestResourceStream(Type, name) prefixes the name with the
                        // namespace of DummyResources, so the stylesheet must be embedded under
                        // that namespace.
                        using (Stream stream = Assembly.GetAssembly(
                            resourcesType).GetManifestResourceStream(
                            resourcesType, xslName))
                        {
                            string xml;
                            var cachePath = MapPath("DescriptionAddGroups.str");
                            // When the cache file exists the XSLT is not run at all, so the
                            // stylesheet and the current description text have no effect on the
                            // result.
                            if (File.Exists(cachePath))
                            {
                                xml = File.ReadAllText(cachePath);
                            }
                            else
                            {
                                xml = XsltConverting.Convert(description, stream);
                                File.WriteAllText(cachePath, xml);
                            }

                            // Assigned only after a successful parse. After any exception it stays
                            // null, so the next access retries the whole load.
                            _rootDescription = SaveLoadPersist.LoadConfigFromString(xml);
                        }
                    }
                    catch (System.Exception exc)
                    {
                        animationState = 0;
                        TraceHlp.WriteException(exc);
                        throw;
                    }

                }

                // Also reached when the description was already loaded. Setting 0 again is
                // harmless and stops any animation thread still running.
                animationState = 0;
                return _rootDescription;
            }
        }

        string description = null;
        string descriptionfull = null;

        /// <summary>
        /// Reading this triggers the full RootDescription load, including the tray animation, on
        /// first use.
        /// </summary>
        public AggregateDescription[] AdditionalAggregates
        {
            get
            {
                return RootDescription.Aggregates;
            }
        }

        private ToolkitFeatures _ToolkitFeatures;
        public ToolkitFeatures ToolkitFeatures
        {
            get
            {
                if (_ToolkitFeatures == null)
                {
                    _ToolkitFeatures = new ToolkitFeatures(this);
                }
                return _ToolkitFeatures;
            }
        }

        private ISchemeElement _DynamicRoot;
        private ISchemeElement _Root;
        /// <summary>
        /// The schemer's root is wrapped in a DynamicSchemeElement, and the wrapper is replaced
        /// only when the schemer returns a different root instance. Repeated reads therefore return
        /// the same wrapper, which the reference comparison in IsBrowseTreeSpaceChanged depends on.
        /// </summary>
        public ISchemeElement Root
        {
            get
            {
                ISchemeElement _NewRoot = (ISchemeElement)Schemer.Root;
                if (IsLightMode)
                {
                    return _NewRoot;
                }

                if (_Root != _NewRoot || _DynamicRoot == null)
                {
                    _DynamicRoot = new DynamicSchemeElement(this, _NewRoot, null, null);
                    _Root = _NewRoot;
                }

                return _DynamicRoot;
            }
        }
        #region ICommonCore Members
        /// <summary>
        /// Builds a new PersistElement from the root's own element and gives it a new property
        /// array with a DriverFactoryName entry appended. The "Scheme" state-saver item saves this
        /// result.
        /// </summary>
        public PersistElement GetPersistRootForSave(ISchemeElement root)
        {
            PersistProperty p = new PersistProperty("DriverFactoryName", DriverInfo.DriverFactoryName);
            PersistElement newRoot = new PersistElement(root.Services.PersistElement);
            var list = new List<PersistProperty>(newRoot.PersistProperties);
            list.Add(p);
            newRoot.PersistProperties = list.ToArray();

            return newRoot;
        }
        #endregion ICommonCore Members

        private IRootService _RootService;
        /// <summary>
        /// Created lazily. It resolves items by full name against Root.
        /// </summary>
        public IRootService RootService
        {
            get
            {
                if (_RootService == null)
                {
                    _RootService = new RootServiceClass(this);
                }

                return _RootService;
            }
        }

        /// <summary>
        /// Brings the tree up to date on the calling thread, then returns the storage tree space
        /// field without taking syncObject. GetTreeSpaceThreadSafe is the variant that marshals the
        /// update and reads under the lock.
        /// </summary>
        public IBrowseTreeSpace TreeSpace
        {
            get
            {
                UpdateTreeSpaceIfNeeded();

                return
                    IsLightMode ?
                    (IBrowseTreeSpace)lightBrowseTreeSpace :
                    _StorageTreeSpace
                    ;
            }
        }

        /// <summary>
        /// Replaced as a whole by each UpdateTreeSpace, and swapped under syncObject, so a reader
        /// holds either the old tree or the new one.
        /// </summary>
        StorageBrowseTreeSpace _StorageTreeSpace = new StorageBrowseTreeSpace();
        LightBrowseTreeSpace lightBrowseTreeSpace = new LightBrowseTreeSpace();
        /// <summary>
        /// The latest root and change tick are written by CheckBrowseTreeSpace. The old pair
        /// records the snapshot the current tree was built from. All four are read and written
        /// under syncObject.
        /// </summary>
        ISchemeElement TreeSpace_Root = null;
        ISchemeElement TreeSpace_old_Root = null;

        /// <summary>
        /// Increased once per rebuild and saved through StateSaver as "BrowseTreeGeneration".
        /// </summary>
        int treeGeneration = 0;
        /// <summary>
        /// The starting values -1 and -2 differ, and the old root starts as null. Together with the
        /// MinValue last-update time, the first check always reports a change.
        /// </summary>
        long TreeSpace_Root_ChangeTick = -1;
        long TreeSpace_old_Root_ChangeTick = -2;

        DateTime TreeSpace_lastUpdate = DateTime.MinValue;
        System.Windows.Forms.Timer TreeSpace_checkTimer = new System.Windows.Forms.Timer();
        object syncObject = new object();

        /// <summary>
        /// Refreshes the snapshot and rebuilds only when IsBrowseTreeSpaceChanged says so. The
        /// reason text falls back to "?" when the tick keeper has no viewer. A failed rebuild is
        /// traced, and the old snapshot is left unchanged so a later call tries again.
        /// </summary>
        void UpdateTreeSpaceIfNeeded()
        {
            CheckBrowseTreeSpace();
            if (IsBrowseTreeSpaceChanged())
            {
                try
                {
                    string reason = "?";
                    // The cast to IChangeTickable throws when the root does not implement it. The
                    // exception is caught below and the rebuild is skipped.
                    var viewer = ((IChangeTickable)TreeSpace_Root).TickKeeper as IChangeTickKeeperViewer;
                    if (viewer != null)
                    {
                        reason = viewer.LastUpdateMarker;
                    }

                    TraceHlp.WriteArgs(string.Format(
                        "Обновляем opc-дерево. Причина - '{0}'. ...",
                        reason
                        ));

                    UpdateTreeSpace();

                    TraceHlp.WriteArgs("Дерево обновлено");
                }
                catch (System.Exception exc)
                {
                    TraceHlp.WriteException(exc);
                }
            }
        }

        #region #A, Task #1030. Оптимизация в TreeSpace. \r\n Оптимальная функция OnTreeSpaceBrowse.
        /// <summary>
        /// Copies the snapshot under the lock and builds the new tree outside it, so readers are
        /// not blocked during the rebuild. The new tree and the snapshot it was built from are
        /// published together at the end.
        /// </summary>
        void UpdateTreeSpace()
        {
            StorageBrowseTreeSpace newTreeSpace = null;
            ISchemeElement root;
            long rootChangeTick;
            lock (syncObject)
            {
                root = TreeSpace_Root;
                rootChangeTick = TreeSpace_Root_ChangeTick;
            }

            // The rebuild is timed as a named measurement that ends when the using block exits.
            using (SoftTech.Diagnostics.MultiPeriodTimeMeasurer.
                Default.Measurer("Обновление Opc дерева"))
            {
                if (IsLightMode)
                {
                    if (lightBrowseTreeSpace.Synchronize(
                        root,
                        delegate (string name)
                        {
                            return DictionaryHlp.GetValueOrDefault(Processing.deviceMirrors, name);
                        }
                        ))
                    {
                        treeGeneration++;
                    }
                }
                else
                {
                    newTreeSpace = new StorageBrowseTreeSpace();
                    // Every name given to the resolver returns null, so the storage tree is
                    // synchronized from the scheme root without device mirrors.
                    newTreeSpace.Synchronize(root,
                        delegate (string name)
                        {
                            return null;
                        }
                        );

                    treeGeneration++;
                }
            }

            // The root and tick taken before the rebuild are recorded only after it, so a change
            // arriving during the rebuild leaves the tick values different and triggers another
            // rebuild later.
            lock (syncObject)
            {
                TreeSpace_old_Root = root;
                TreeSpace_old_Root_ChangeTick = rootChangeTick;
                TreeSpace_lastUpdate = DateTime.UtcNow;

                _StorageTreeSpace = newTreeSpace;
            }
        }
        #endregion //#A, Task #1030. Оптимизация в TreeSpace. \r\n Оптимальная функция OnTreeSpaceBrowse.

        /// <summary>
        /// Возвращает дерево обзора; при необходимости обновляет его через Invoke.
        /// </summary>
        /// <returns>Объект хранилища дерева</returns>
        public IBrowseTreeSpace GetTreeSpaceThreadSafe()
        {
            // The change check runs before marshalling, so callers skip the Invoke round trip when
            // nothing changed. Invoke goes through DesignCore and waits for
            // UpdateTreeSpaceIfNeeded to finish on the UI thread.
            if (IsBrowseTreeSpaceChanged())
            {
                Invoke(
                    new MethodInvoker(UpdateTreeSpaceIfNeeded),
                    Array<object>.Empty);
            }

            if (IsLightMode)
            {
                return lightBrowseTreeSpace;
            }
            else
            {
                IBrowseTreeSpace result;

                // The lock pairs with the swap in UpdateTreeSpace, so this thread sees the field
                // as it was last published.
                lock (syncObject)
                {
                    result = _StorageTreeSpace;
                }

                return result;
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||: there is a change when the root instance differs, or
        /// when the tick differs and the last rebuild is more than 10 seconds old. For example, a
        /// tick change 4 seconds after a rebuild reports false until 10 seconds have passed since
        /// that rebuild.
        /// </summary>
        private bool IsBrowseTreeSpaceChanged()
        {
            bool result;
            lock (syncObject)
            {
                result =
                    TreeSpace_old_Root != TreeSpace_Root ||
                    TreeSpace_old_Root_ChangeTick != TreeSpace_Root_ChangeTick &&
                    TreeSpace_lastUpdate.AddSeconds(10) < DateTime.UtcNow;
            }
            return result;
        }

        /// <summary>
        /// Reading Root may create a new dynamic wrapper. The root and its current tick are stored
        /// under the lock as one snapshot.
        /// </summary>
        void CheckBrowseTreeSpace()
        {
            lock (syncObject)
            {
                TreeSpace_Root = Root;

                TreeSpace_Root_ChangeTick = ((IChangeTickable)TreeSpace_Root).TickKeeper.ChangeTick;
            }
        }

        private Processing _processing;
        /// <summary>
        /// Created on first access. The constructor reaches it first by setting IsRunTime.
        /// </summary>
        public Processing Processing
        {
            get
            {
                if (_processing == null)
                {
                    _processing = new InternalProcessing(this);
                }

                return _processing;
            }
        }

        /// <summary>
        /// Connects the engine's Processing base to this Core: the root, the logger and driver
        /// creation all go through the Core instance.
        /// </summary>
        private class InternalProcessing : Processing
        {
            Core core;
            public InternalProcessing(Core core)
            {
                this.core = core;
            }

            public override ICore Core
            {
                get { return core; }
            }

            /// <summary>
            /// Returns null instead of throwing. A null driver, an unmatched label and any factory
            /// exception are all logged as a message.
            /// </summary>
            public override IDriver NewDriver()
            {
                try
                {
                    IDriver testRc = core.DriverFactory.CreateDriver();
                    if (testRc == null)
                        throw new Exception("DriverFactory.CreateDriver() вернул 'null'");

                    // The label check runs only when the build config sets a non-empty DriverKey.
                    // Otherwise any driver the factory returns is accepted.
                    if (MasterOpc_BuildConfig.DriverKey != global::System.Guid.Empty)
                    {
                        var driverLabelAttribute = Attribute.GetCustomAttribute(
                            testRc.GetType(),
                            typeof(DriverLabelAttribute)) as DriverLabelAttribute;

                        // Both sides are lower-cased before comparing, so a label that differs
                        // from the key's string form only in letter case still matches.
                        if (driverLabelAttribute == null
                            ||
                            MasterOpc_BuildConfig.DriverKey.ToString().ToLower() != driverLabelAttribute.Label.ToLower())
                        {
                            throw new Exception(string.Format(
                                "Драйвер не подходит для данного сервера"
                                ));
                        }
                    }

                    return testRc;
                }
                catch (System.Exception exc)
                {
                    core.Logger.AddMessage(string.Format("Драйвер не создан: '{0}'", exc.Message));
                }

                return null;
            }

            public override ISchemeElement Root
            {
                get
                {
                    return core.Root;
                }
            }

            public override ILogging Logger
            {
                get
                {
                    return core.Logger;
                }
            }
        }

        #region IDataSource Members
        public DarkGray.Opc.Hard.IHdaProcessing HdaProcessing
        {
            get { return Processing; }
        }
        #endregion IDataSource Members
        #region ICommonCore Members
        MasterOpc.Engine.IProcessing ICommonCore.Processing
        {
            [global::System.Diagnostics.DebuggerStepThrough]
            get { return Processing; }
        }
        #endregion ICommonCore Members
        #region ICore Members
        DarkGray.OpcServer.IProcessing ICore.DaProcessing
        {
            [global::System.Diagnostics.DebuggerStepThrough]
            get { return this.Processing; }
        }
        #endregion ICore Members

        private AlvaVio.MasterOpc.Common.IDriverFactory _driverFactory;
        /// <summary>
        /// Never null after the first read, because CreateDriverFactory falls back to a dummy
        /// factory. Services are assigned once, right after creation.
        /// </summary>
        public AlvaVio.MasterOpc.Common.IDriverFactory DriverFactory
        {
            get
            {
                if (_driverFactory == null)
                {
                    _driverFactory = CreateDriverFactory();

                    _driverFactory.Services = new ToolkitServices(this);
                }

                return _driverFactory;
            }
        }

        /// <summary>
        /// Gives the driver factory access to the Core's logger through IServices.
        /// </summary>
        private class ToolkitServices : IServices
        {
            Core core;

            /// <summary>
            /// Инициализирует экземпляр.
            /// </summary>
            /// <param name="core">Ядро сервера</param>
            public ToolkitServices(Core core)
            {
                this.core = core;
            }

            public ILogging Logger
            {
                get { return core.Logger; }
            }
        }


        /// <summary>
        /// Создает driver factory по типу, указанному в настройках драйвера.
        /// </summary>
        /// <returns></returns>
        private static IDriverFactory CreateSourceDriverFactory()
        {
            var driverConfigType = DriverSettings.DriverConfigType;
            var driverConfigRealType = System.Type.GetType(driverConfigType,
                throwOnError: true);

            if (driverConfigRealType == null)
            {
                throw new System.Exception(
                    string.Format(
                        "Не удалось загрузить тип драйвера '{0}'",
                        driverConfigType
                    ));
            }

            var driverFactory = (IDriverFactory)Activator.CreateInstance(
                driverConfigRealType);

            if (driverFactory == null)
            {
                throw new System.Exception(
                    string.Format(
                        "Не удалось создать драйвер '{0}'",
                        driverConfigRealType.ToString()
                    ));
            }

            return driverFactory;
        }

        /// <summary>
        /// Failures are handled at two levels. If adapter loading fails, the source factory is kept
        /// because result was assigned before that call. If the source factory fails, result stays
        /// null and the dummy factory replaces it. Each failure is logged with its whole
        /// inner-exception chain.
        /// </summary>
        private IDriverFactory CreateDriverFactory()
        {
            IDriverFactory result = null;

            try
            {
                result = CreateSourceDriverFactory();

                #region Load Adapters

                try
                {
                    result = AdaptersSequence.CreateSequence(result);
                }
                catch (System.Exception exc)
                {
                    AddMessage(
                        MakeMessageFromException(
                            "Произошла ошибка при загрузке надстроек",
                            " потому что ",
                            exc));
                }

                #endregion //Load Adapters
            }
            catch (System.Exception exc)
            {
                AddMessage(
                    MakeMessageFromException(
                        "Не удалось загрузить драйвер",
                        " потому что ",
                        exc));
            }

            #region ToolkitDriverDummy

            /*
            Логика Задачи номер 949
            Не важно, есть ли ошибка в файле драйвера
            или там присутсвует некорректная реализация.
        
            Резонно: 
            В любом случае драйвером нельзя пользоваться.
        
            Любую ошибку в драйвере все равно невозможно
            обработать грамотно.
            */
            if (result == null)
            {
                result = new DriverFactoryDummy();
            }

            #endregion //ToolkitDriverDummy

            return result;
        }

        private IDescriptionGenerator _generator;

        /// <summary>
        /// Created from DriverFactory on first use. RootDescription and the library lookups use it
        /// only when no description text was loaded from disk.
        /// </summary>
        public IDescriptionGenerator Generator
        {
            get
            {
                if (_generator == null)
                {
                    _generator = DriverFactory.CreateGenerator();
                }

                return _generator;
            }
        }

        #region Гуй

        /// <summary>
        /// The single main form. ShowGuiInMainThread replaces it once it has been disposed.
        /// </summary>
        private System.Windows.Forms.Form form;

        private global::MasterOpc_Gui.MainForm NewForm(
            System.IDisposable serverLocker)
        {
            return new global::MasterOpc_Gui.MainForm(DesignCore, serverLocker);
        }

        public Form GetMainForm()
        {
            return form;
        }

        /// <summary>
        /// Task #3004
        /// </summary>
        public void ShowGui()
        {
            ShowGui(new global::MasterOpc.Engine.CoreLocker(false));
        }

        /// <summary>
        /// Task #3004 Показ формы в основном потоке.
        /// </summary>
        /// <param name="serverLocker"></param>
        public void ShowGuiInMainThread(IDisposable serverLocker)
        {
            // A form that was closed is disposed and gets recreated on the next call. A new form
            // holds the locker until it is closed; an open one already holds its own.
            if (form == null || form.IsDisposed)
            {
                form = NewForm(serverLocker);

                form.Show();
            }
            else if (serverLocker != null)
                serverLocker.Dispose();

            // A minimized form is restored before being brought to the front, so a repeated open
            // request makes the existing window visible again.
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }

            form.BringToFront();
            form.Activate();
        }

        /// <summary>
        /// Task #3004 
        /// </summary>
        /// <param name="serverLocker"></param>
		public void ShowGui(System.IDisposable serverLocker)
        {
            // Runs ShowGuiInMainThread on the UI thread through DesignCore. This matches the class
            // summary: forms are touched only through the UI dispatcher.
            Invoke(new ShowGuiHandler(ShowGuiInMainThread), new object[] { serverLocker });
        }

        delegate void ShowGuiHandler(System.IDisposable serverLocker);

        #endregion

        /// <summary>
        /// Runs the same teardown as Dispose: it unregisters the state-saver items first, then
        /// disposes the tray, processing, timer, synchronizer and design core. Fields are set to
        /// null so a second call skips them. An exception ends the sequence, and the later steps
        /// are not run.
        /// </summary>
        public void StopAllProcesses()
        {
            try
            {
                foreach (var v in stateSaverItems)
                {
                    StateSaver.Current.UnregisterItem(v);
                }

                stateSaverItems.Clear();

                if (trayStarter != null)
                {
                    trayStarter.Dispose();
                    trayStarter = null;
                }

                // _processing is not cleared, so Processing.Dispose runs on every call to this
                // method or to Dispose.
                Processing.Dispose();
                if (TreeSpace_checkTimer != null)
                {
                    TreeSpace_checkTimer.Stop();
                    TreeSpace_checkTimer.Dispose();
                    TreeSpace_checkTimer = null;
                }

                if (externalSynchronizer != null)
                {
                    // Task #2802
                    externalSynchronizer.Dispose();
                    externalSynchronizer = null;
                }

                if (_DesignCore != null)
                {
                    ((IDisposable)_DesignCore).Dispose();
                    _DesignCore = null;
                }
            }
            catch (System.Exception exc)
            {
                TraceHlp2.WriteException(exc);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// The same steps as StopAllProcesses. Because the same fields are set to null, calling
        /// both disposes the tray, timer, synchronizer and design core only once.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Task #871.
                foreach (var v in stateSaverItems)
                {
                    StateSaver.Current.UnregisterItem(v);
                }

                stateSaverItems.Clear();

                if (trayStarter != null)
                {
                    trayStarter.Dispose();
                    trayStarter = null;
                }

                Processing.Dispose();

                if (TreeSpace_checkTimer != null)
                {
                    TreeSpace_checkTimer.Stop();
                    TreeSpace_checkTimer.Dispose();
                    TreeSpace_checkTimer = null;
                }

                if (externalSynchronizer != null)
                {
                    // Task #2802
                    externalSynchronizer.Dispose();
                    externalSynchronizer = null;
                }

                if (_DesignCore != null)
                {
                    ((IDisposable)_DesignCore).Dispose();
                    _DesignCore = null;
                }
            }
            catch (System.Exception exc)
            {
                TraceHlp2.WriteException(exc);
            }
        }
        /// <summary>
        /// Removes entries that are not WeakReference or whose target is gone, walking from the end
        /// so RemoveAt does not shift indices still to be visited. For example, [alive, dead,
        /// alive] becomes [alive, alive]. The live list itself is returned, so callers can add to
        /// it.
        /// </summary>
        public IList HistoryServers
        {
            get
            {
                for (int i = _HistoryServers.Count - 1; i >= 0; i--)
                {
                    if (!(_HistoryServers[i] is WeakReference) || !((WeakReference)_HistoryServers[i]).IsAlive)
                    {
                        _HistoryServers.RemoveAt(i);
                    }
                }
                return _HistoryServers;
            }
        }

        /// <summary>
        /// Same pruning as HistoryServers, applied to the DA server list.
        /// </summary>
        public IList DataServers
        {
            get
            {
                for (int i = _DataServers.Count - 1; i >= 0; i--)
                {
                    if (!(_DataServers[i] is WeakReference) || !((WeakReference)_DataServers[i]).IsAlive)
                    {
                        _DataServers.RemoveAt(i);
                    }
                }

                return _DataServers;
            }
        }

        #region ICommonCore Members

        private ArrayList _HistoryServers = new ArrayList();
        private ArrayList _DataServers = new ArrayList();
        #endregion ICommonCore Members

        private ILoggerViewerState _loggerViewer;
        public ILoggerViewerState LoggerViewerState
        {
            get
            {
                if (_loggerViewer == null)
                {
                    _loggerViewer = new LoggerViewerState();
                }

                return _loggerViewer;
            }
        }

        /// <summary>
        /// Reports _iamload, which is true only during the schemer's creation.
        /// </summary>
        public bool IAMLOAD
        {
            get
            {
                return _iamload;
            }
        }

        #region ICore Members
        private IDesignCore _DesignCore;

        /// <summary>
        /// Task #1576
        /// 
        /// Делается для того чтобы было объяснение, что это не новый объект, 
        /// а объект открытый раньше.
        /// </summary>
        public IDesignCore GetIDesignCore
        {
            get
            {
                if (_DesignCore == null)
                {
                    _DesignCore = new DesignCore(this);
                }

                return _DesignCore;
            }
        }
        #endregion ICore Members
        #region ICommonCore Members
        public IDesignCore DesignCore
        {
            get
            {
                if (_DesignCore == null)
                {
                    _DesignCore = new DesignCore(this);
                }

                return _DesignCore;
            }
        }
        #endregion ICommonCore Members
        #region ICore Members
        private ISchemeStatInfo _SchemeStatInfo;
        public ISchemeStatInfo SchemeStatInfo
        {
            get
            {
                if (_SchemeStatInfo == null)
                {
                    _SchemeStatInfo = new SchemeStatInfo(this);
                }

                return _SchemeStatInfo;
            }
        }
        #endregion ICore Members

        private ILicenseConstraints _LicenseConstraints;


        #region ICore Members
        public ILicenseConstraints LicenseConstraints
        {
            get
            {
                if (_LicenseConstraints == null)
                {
                    _LicenseConstraints = new LicenseConstraints(this);
                }
                return _LicenseConstraints;
            }
        }
        #endregion ICore Members

        #endregion

        #region Libraries
        /// <summary>
        /// Any deserialization error is swallowed and returns null. The callers use this to try the
        /// namespaced root type first and then the plain one.
        /// </summary>
        private object LoadFromString(string description, Type rootType)
        {
            using (StringReader sr = new StringReader(description)) // Task #494
            {
                try
                {
                    return XmlSerialization.Load(rootType, sr);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// A null headers root adds nothing, and a null header array is treated as empty.
        /// </summary>
        private void AddLibraryHeadersFromPersistLibraryHeadersRoot(PersistLibraryHeadersRoot libraryHeaders, ArrayList libraries)
        {
            if (libraryHeaders != null)
            {
                var libraryHeaderArray = libraryHeaders.PersistLibraryHeaders ?? Array<PersistLibraryHeader>.Empty;
                foreach (var lib in libraryHeaderArray)
                {
                    libraries.Add(new LibraryHeader(lib));
                }
            }
        }

        /// <summary>
        /// Each *.m_opc_lib file in the folder is read on its own. A file that fails to load is
        /// skipped silently, but headers it added before failing stay in the list. A missing folder
        /// adds nothing.
        /// </summary>
        private void AddLibraryHeadersFromDisk(string folderPath, ArrayList libraries)
        {
            if (Directory.Exists(folderPath))
            {
                foreach (var file in Directory.GetFiles(folderPath, "*.m_opc_lib"))
                {
                    try
                    {
                        PersistLibraryHeadersRoot p_root = (PersistLibraryHeadersRoot)XmlSerialization.Load(typeof(PersistLibraryHeadersRoot), file);
                        foreach (PersistLibraryHeader lib in p_root.PersistLibraryHeaders)
                        {
                            libraries.Add(new LibraryHeader(lib));
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Collects headers from every library folder. On an unexpected error it traces the error
        /// and returns an empty collection instead of a partial list.
        /// </summary>
        public ICollection CustomSchemeLibraryHeaders
        {
            get
            {
                try
                {
                    ArrayList libraries = new ArrayList();
                    foreach (string sfolder in LibraryFolderNames)
                    {
                        AddLibraryHeadersFromDisk(sfolder, libraries);
                    }
                    return libraries;
                }
                catch (Exception exc)
                {
                    TraceHlp.WriteException(exc);
                }

                return Array<ISchemeLibraryHeader>.Empty;
            }
        }

        public ICollection DriverSchemeLibraryHeaders
        {
            get
            {
                try
                {
                    ArrayList libraries = new ArrayList();

                    string description;
                    // Uses the untouched description once RootDescription has loaded it. Otherwise
                    // it asks the generator, which may create the driver factory.
                    if (descriptionfull == null)
                        description = Generator.Description;
                    else
                        description = descriptionfull;

                    PersistLibraryHeadersRoot root = (PersistLibraryHeadersRoot)LoadFromString(
                        description, typeof(NamespacedPersistLibraryHeadersRoot));

                    if (root == null)
                    {
                        root = (PersistLibraryHeadersRoot)LoadFromString(
                            description, typeof(PersistLibraryHeadersRoot));
                    }

                    AddLibraryHeadersFromPersistLibraryHeadersRoot(root, libraries);
                    return libraries;
                }
                catch (Exception exc)
                {
                    TraceHlp.WriteException(exc);
                }

                return Array<ISchemeLibraryHeader>.Empty;
            }
        }

        /// <summary>
        /// Each read creates the ServerLibraries folder under the startup path if it is missing and
        /// writes its path into Config.LibrariesFolder, before returning that single folder.
        /// </summary>
        string[] LibraryFolderNames
        {
            get
            {
                string serverLibFolder = Core.MapPath(StandardLibrariesFolderName);
                if (!Directory.Exists(serverLibFolder))
                {
                    Directory.CreateDirectory(serverLibFolder);
                }

                Config.LibrariesFolder = serverLibFolder;

                return new string[] { serverLibFolder };
            }
        }

        /// <summary>
        /// Returns the first library whose name matches exactly, with case-sensitive comparison. It
        /// parses the description as the namespaced root first and then as the plain root. It
        /// returns null when neither parses, when nothing matches, or after a traced error.
        /// </summary>
        private ISchemeLibrary FindSchemeLibraryInDriver(string libraryName)
        {
            try
            {
                string description;
                if (descriptionfull == null)
                    description = Generator.Description;
                else
                    description = descriptionfull;

                PersistLibrariesRoot root
                = (PersistLibrariesRoot)LoadFromString(
                    description,
                    typeof(NamespacedPersistLibrariesRoot));

                if (root == null)
                {
                    root = (PersistLibrariesRoot)LoadFromString(
                        description,
                        typeof(PersistLibrariesRoot));
                }

                if (root != null)
                {
                    if (root.Libraries != null)
                    {
                        foreach (PersistLibrary lib in root.Libraries)
                        {
                            if (lib.Name == libraryName)
                            {
                                return new SchemeLibrary(lib);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                TraceHlp.WriteException(exc);
            }

            return null;
        }

        /// <summary>
        /// Files are searched in the order Directory.GetFiles returns them, and the first match
        /// wins. A file that fails to load is traced and the search moves on to the next file.
        /// </summary>
        private ISchemeLibrary FindSchemeLibraryOnDisk(string folderPath, string libraryName)
        {
            if (Directory.Exists(folderPath))
            {
                foreach (string file in Directory.GetFiles(folderPath, "*.m_opc_lib"))
                {
                    try
                    {
                        PersistLibrariesRoot p_root = (PersistLibrariesRoot)XmlSerialization.Load(
                            typeof(PersistLibrariesRoot),
                            file);

                        foreach (PersistLibrary lib in p_root.Libraries)
                        {
                            if (lib.Name == libraryName)
                            {
                                return new SchemeLibrary(lib);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        TraceHlp.WriteException(exc);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Driver libraries take precedence: a library in the description hides a disk library with
        /// the same name, and the folders are searched only when the driver has no match.
        /// </summary>
        public ISchemeLibrary FindSchemeLibrary(string libraryName)
        {
            ISchemeLibrary result = FindSchemeLibraryInDriver(libraryName);

            if (result == null)
            {
                foreach (string sfolder in LibraryFolderNames)
                {
                    result = FindSchemeLibraryOnDisk(sfolder, libraryName);
                    if (result != null)
                        break;
                }
            }

            return result;
        }

        #endregion

        #region ICommonCore Members
        /// <summary>
        /// Task #1855
        /// </summary>
        /// <param name="method"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            return ((ICommonCore)DesignCore).BeginInvoke(method, args);
        }

        /// <summary>
        /// Task #1855
        /// </summary>
        /// <param name="method"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public object Invoke(Delegate method, object[] args)
        {
            return ((ICommonCore)DesignCore).Invoke(method, args);
        }

        /// <summary>
        /// Task #1855
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public object EndInvoke(IAsyncResult result)
        {
            return ((ICommonCore)DesignCore).EndInvoke(result);
        }
        #endregion ICommonCore Members

        #region RootService Class

        /// <summary>
        /// Resolves scheme items by full name, starting at core.Root, which is the dynamic wrapper
        /// unless light mode is active.
        /// </summary>
        public class RootServiceClass : IRootService
        {
            Core core;
            public RootServiceClass(Core core)
            {
                this.core = core;
            }

            
            public ISchemerItem GetItemByFullName(string fullName)
            {
                return SchemeElementHlp.GetChildByFullName(
                    core.Root, fullName).SchemerItem;
            }
        }
        #endregion
    }
}
