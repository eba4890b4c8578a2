using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Xml;

namespace MasterOpc.Processing
{
	/// <summary>
	/// Summary description for DriverSettings.
	/// </summary>
	public class DriverSettings
	{
		private static NameValueCollection m_settings;
		private static string m_settingsPath;

		public static string DriverConfigType
		{
			set
			{
				m_settings.Set("DriverConfigType", value);
			}
			get
			{
				return m_settings.Get("DriverConfigType");
			}

		}
		public static string isLightMode
		{
			set
			{
				m_settings.Set("isLightMode", value);
			}
			get
			{
				return m_settings.Get("isLightMode");
			}

		}

		/// <summary>
		/// Конструктор, считывающий данные из файла.
		/// </summary>
		static DriverSettings()
		{
			// CodeBase is a file URI; its local path gives the directory, and the settings file
			// name is appended.
			m_settingsPath = Path.GetDirectoryName
				(new System.Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
			m_settingsPath = Path.Combine(m_settingsPath, "Settings.xml");
			if(!File.Exists(m_settingsPath))
				throw new FileNotFoundException (m_settingsPath+
					" не найден.");
			XmlDocument doc = new XmlDocument();
			// No external entities or DTDs are resolved while loading the file.
			doc.XmlResolver = null;
			doc.Load(m_settingsPath);
			XmlElement rootElement =doc.DocumentElement;	//Корневой узел файла
			// Settings are read by position: the first child of the root, then its first and
			// second children, each carrying a "value" attribute.
			XmlNodeList childList = rootElement.ChildNodes.Item(0).ChildNodes;
			m_settings = new NameValueCollection();
			m_settings.Add("DriverConfigType",childList.Item(0).
				Attributes["value"].Value);
			m_settings.Add("isLightMode",childList.Item(1).
				Attributes["value"].Value);
		}
	}
}
