using System;
using System.IO;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Reflection;
using MasterOpc.Engine;
using ALVAVIOSystem.Library;
using DarkGray.Opc;
using DarkGray.OpcServer;
using SoftTech.Diagnostics;
using DisplayNameAttribute = ALVAVIOSystem.Library.DisplayNameAttribute;

namespace MasterOpc.Processing {
	///<summary>
	/// Содержит текущую конфигурацию программы, которую можно сериализовать в/из XML-файла
	/// </summary>
	public class Config: IConfig, IGuiPersistance
	{
		
		public Config()
		{
		}
		
		
		///<summary>
		///Создает и загружает конфигурацию из файла
		/// </summary>
		public static Config CreateConfig(Logger logger)
		{
			// Any load failure is logged and a default configuration is used, so startup never
			// fails on a bad file.
			Config cfg;

			try 
			{
				cfg = Load();
			}
			catch(Exception e)
			{
				logger.AddMessage(e.Message);
				cfg = new Config();
			}

			// Autosave starts even for a fresh default configuration, so a file is created within
			// 30 seconds.
			cfg.RunTimerSave();

			return cfg;
		}
		
		

		///<summary>Запускает таймер, периодически сохраняющий конфигурацию</summary>
		protected void RunTimerSave()
		{
			// 30 seconds, that is 30000 ms.
			timerSave.Interval = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;
			// Each Tick is wrapped for time measurement under the name "Processing.timerSave".
			timerSave.Tick += TimeMeasureHlp.MakeTimeMeasureWrapper("Processing.timerSave", new EventHandler(this.timerSave_Tick));
			timerSave.Enabled = true;
		}


		static string _ConfigOldDirectory;

		///<summary>Осталось для поддержки совместимости с предыдущими версиями</summary>
		///<remarks>Путь к папке с сохранённой конфигурацией</remarks>
		[Obsolete("Осталось для поддержки совместимости с предыдущими версиями")]
		static string ConfigOldDirectory
		{
			get	
			{
				// The old folder is the same ServerConfig folder as ConfigDirectory; only the file
				// name differs.
				if(_ConfigOldDirectory == null)
					_ConfigOldDirectory = Path.Combine(Application.StartupPath, "ServerConfig");
				
				return _ConfigOldDirectory; 
			}
		}
		
		
		///<summary>Осталось для поддержки совместимости с предыдущими версиями</summary>
		///<remarks>Имя файла с сохранённой конфигурацией</remarks>
		[Obsolete("Осталось для поддержки совместимости с предыдущими версиями")]
		const string ConfigOldFileName = "MasterOpcHda.Config";
		
		
		///<summary>Осталось для поддержки совместимости с предыдущими версиями</summary>
		///<remarks>Полный путь к файлу с сохранённой конфигурацией</remarks>
		[Obsolete("Осталось для поддержки совместимости с предыдущими версиями")]
		static string ConfigOldFullPath
		{
			get	{ return Path.Combine(ConfigOldDirectory, ConfigOldFileName); }
		}


		///<summary>Имя файла конфигурации</summary>
		const string ConfigFileName = "MasterOpc.Config";


		///<summary>Попытка загрузить конфигурацию из файла, лежащего рядом с exe-шником</summary>
		protected static Config LoadFromExe()
		{
			// Any read or parse error here is swallowed, and loading falls through to the next
			// location.
			try
			{
				string fileName = Path.Combine(Application.StartupPath, ConfigFileName);
			
				if(File.Exists(fileName))
					using(Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
						return (Config)XmlSerialization.Load(typeof(Config), stream);
			}
			catch(Exception)
			{
			}

			return null;
		}


		#region IConfig Members

		///<summary>Путь к папке с сохранённой конфигурацией</summary>
		private static string ConfigDirectory
		{
			get
			{
				if(_ConfigDirectory == null)
					_ConfigDirectory = Path.Combine(Application.StartupPath, "ServerConfig");
				
				return _ConfigDirectory; 
			}
		}


		///<summary>Путь к папке с сохранённой конфигурацией</summary>
		string MasterOpc.Engine.IConfig.ConfigDirectory
		{
			get { return ConfigDirectory; }
		}
		

		#endregion


		///<summary>Полное имя файла содержащего конфигурацию объекта</summary>
		private static string ConfigFullPath
		{
			get	{ return Path.Combine(ConfigDirectory, ConfigFileName); }
		}



		static string _ConfigDirectory = null;



		///<summary>Загружает конфигурацию: сначала из файла рядом с exe-шником, потом из папки конфигурации, потом из старого файла, иначе создаёт новую</summary>
		protected static Config Load()
		{
			// Пытается загрузить конфигурацию из файла рядом с exe-шником
			Config cfg = LoadFromExe();

			// A file next to the exe takes priority over the ServerConfig folder.
			if(cfg != null) 
				return cfg;
			

			// Unlike LoadFromExe, errors here propagate to CreateConfig, which then falls back to
			// defaults.
			if(File.Exists(ConfigFullPath))
				cfg = (Config)XmlSerialization.Load(typeof(Config), ConfigFullPath);


			// если не загружено, то пробует загрузить из старого файла
			if(cfg == null && File.Exists(ConfigOldFullPath))
				cfg = (Config)XmlSerialization.Load(typeof(Config), ConfigOldFullPath);
			
			if(cfg == null)
				cfg = new Config();
			
			return cfg;
		}
			
		
		///<summary>Сериализует конфигурацию в файл конфигурации по умолчанию</summary>
		public void Save()
		{
			try
			{
				// CreateDirectory does nothing if the folder already exists.
				Directory.CreateDirectory(ConfigDirectory);
				// Saving always writes to ServerConfig, even if the configuration was loaded from
				// next to the exe, which that file then keeps precedence over on the next start.
				XmlSerialization.Save(this, ConfigFullPath);
			}
			catch(Exception e) 
			{
				TraceHlp.WriteException(e); 
			}
		}
		
		
		string _DefaultFileName;
		///<summary>Получает/задает файл конфигурации, который будет загружен при старте программы</summary>
		[DisplayName("Конфигурация по умолчанию")]
		[Category("Общие")]
		public string DefaultFileName
		{ 
			get { return _DefaultFileName; }
			set { _DefaultFileName=value; }
		}


		///<summary>.net тип драйвера</summary>
		[DisplayName("Тип драйвера")]
		[XmlIgnore]
		[Category("Общие")]
		public Type DriverFactoryType
		{
			get { return GetDriverFactoryType(); }
		}


		///<summary>Извлекает тип драйвера из настроек драйвера</summary>
		private Type GetDriverFactoryType()
		{
			Type type = GetNetType();
			if(type != null) 
				return type;
			
			// Thrown when no driver type name is configured.
			throw new Exception("Не загружен тип драйвера из config");
		}


		private Type GetNetType()
		{
			string typeName = DriverSettings.DriverConfigType;
				
			if(typeName == null) 
				return null;

			// The true argument makes an unresolvable name throw instead of returning null.
			return Type.GetType(typeName, true);
		}


		private void timerSave_Tick(object sender, EventArgs e) 
		{
			// Save already catches its own exceptions; this catch keeps the timer's tick handler
			// from ever throwing.
			try { Save(); }
			catch(Exception exc) { TraceHlp.WriteException(exc); }
		}




		bool _showItemValues = true;
		[Category("Вид")]
		[DisplayName("Показывать значения переменных")]
		public bool IsShowItemValues
		{
			get { return _showItemValues; }
			set { _showItemValues = value; }
		}
		
		
		bool _IsEnableLogging = true;
		///<summary>Включено ли логгирование</summary>
		[DefaultValue(true)]
		[Category("Логгирование")]
		[DisplayName("Логирование включено")]
		public bool IsEnableLogging
		{
			get { return _IsEnableLogging; }
			set { _IsEnableLogging = value; }
		}
		
		
		string _librariesFolderPath;
		///<summary>Папка для хранения библиотек элементов</summary>
		[Description("Путь к папке для хранения библиотек элементов")]
		[DisplayName("Библиотеки")]
		[Category("Общие")]
		public string LibrariesFolder
		{
			get 
			{ 
				if(StringHlp.IsEmpty(_librariesFolderPath))
				{
					string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
					path = path.Substring(6, path.Length - 6);

					// Computed once and cached in the field, so later serialization writes the
					// computed path.
					_librariesFolderPath = path + "\\ServerLibrary";
				}
				return _librariesFolderPath; 
			}
			set { _librariesFolderPath=value; }
		}
		
		
		Rectangle _mainWindowPosition;
		///<summary>Положение главного окна</summary>
		[DisplayName("Положение главного окна")]
		[Category("Вид")]
		[Description("Положение главного окна конфигуратора")]
		public Rectangle MainWindowPosition
		{ 
			get { return _mainWindowPosition; }
			set { _mainWindowPosition=value; }
		}
		
		
		bool _allowRedocking;
		///<summary>Разрешать ли прилеплять, отлеплять и перемещать по экрану дочерние окна</summary>
		[DisplayName("Разблокировать окна")]
		[Category("Вид")]
		[Description("Разрешить прилеплять, отлеплять, перемещать дочерние окна, это свойство также доступно из меню 'Окна'->'Зафиксировать'")]
		public bool AllowRedocking
		{ 
			get { return _allowRedocking; }
			set { _allowRedocking=value; }
		}
		
		
		
#region Это только GUI настройки, их не надо объявлять в Config(User|Doc)
		///<summary>Состояние главного окна</summary>
		FormWindowState _mainWindowState;
		[Browsable(false)]
		public FormWindowState MainWindowState { get { return _mainWindowState; } set { _mainWindowState = value; } }
		
		
		///<summary>Ширина столбцов ValueGrid</summary>
		int[] _itemValuesGridColumns;
		[Browsable(false)]
		public int[] ItemValuesGridColumns
		{
			get { return _itemValuesGridColumns; }
			set { _itemValuesGridColumns = value; }
		}


		///<summary>Ширина столбцов FramesGrid</summary>
		int[] _framesGridColumns;
		public int[] FramesGridColumns
		{
			get { return _framesGridColumns; }
			set { _framesGridColumns = value; }
		}


		///<summary>Ширина столбцов MessagesGrid</summary>
		int[] _messagesGridColumns;
		public int[] MessagesGridColumns
		{
			get { return _messagesGridColumns; }
			set { _messagesGridColumns = value; }
		}
#endregion
		
		
		
		/// <summary>
		/// The timer is created on the "Main" thread, so Tick and Save run there.
		/// </summary>
		Timer timerSave = InteractiveThreadHlp.CreateTimerInThread("Main");
	}

}
