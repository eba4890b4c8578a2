/*
 * Loads and exposes license limits. On first read, LicenseConstraints.Licences scans the startup
 * folder for license files and checks each file's XML signature twice. It then deserializes the
 * signed License node and wraps it in a LicenseConstraint, while a bad file is logged through
 * core.AddMessage and skipped. The other classes are read-only views over the persisted fields.
 */
#region using

using System;
using System.Collections;
using ALVAVIOSystem.Library;
using System.IO;
using System.Windows.Forms;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Xml;
using MasterOpc.Engine;

#endregion

namespace MasterOpc.Processing
{
	public class LicenseConstraints : ILicenseConstraints
	{
		ICore core;

		ILicenseConstraint[] _Licences;


		public LicenseConstraints(ICore core)
		{
			this.core = core;
		}


		public ILicenseConstraint[] Licences
		{
			get
			{
				// The list is built once and cached, failures included, so a file fixed or added
				// later is not read by this instance.
				if (_Licences == null)
				{
					ArrayList list = new ArrayList();

					// When StringHlp.IsEmpty reports the sign key empty, no file is read and
					// Licences is an empty array.
					if (false == StringHlp.IsEmpty(MasterOpc_BuildConfig.SignKey))
					{
						foreach (string fileName in Directory.GetFiles(Application.StartupPath, "*.m_opc_license"))
						{
							try
							{
								XmlDocument xmlDoc = new XmlDocument();
								// With no resolver, external entities and DTDs referenced by the
								// file are not fetched during Load.
								xmlDoc.XmlResolver = null;
								// Whitespace is kept because the signature covers the exact text;
								// dropping it changes the digest and fails the checks.
								xmlDoc.PreserveWhitespace = true;
								xmlDoc.Load(fileName);

								SignedXml signedXml = new SignedXml();
								signedXml.LoadXml(xmlDoc.DocumentElement);

								// This check uses the key carried inside the signature, so it only
								// shows that the content matches that signature.
								if (!signedXml.CheckSignature()) throw new Exception("Лицензия подтвергалась правке - подпись лицензии не совпадает с самой лицензией");

								RSA key = RSA.Create();
								// The second check uses the public key from the build
								// configuration, so only files signed with the matching private
								// key pass.
								key.FromXmlString(MasterOpc_BuildConfig.SignKey);
								if (!signedXml.CheckSignature(key)) throw new Exception("Лицензия от другого сервера - подпись лицензии не совпадает с подписью сервера");

								XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
								// The prefix lets XPath reach Signature and Object in the XML-DSig
								// namespace; License itself is matched with no namespace.
								namespaceManager.AddNamespace("sig", "http://www.w3.org/2000/09/xmldsig#");
								// A missing License node makes SelectSingleNode return null, and
								// the resulting exception lands in the catch below.
								using(TextReader tr = new StringReader(xmlDoc.SelectSingleNode("/sig:Signature/sig:Object/License", namespaceManager).OuterXml))
								{
									LicenseConstraintPersist persist = (LicenseConstraintPersist)XmlSerialization.Load(typeof(LicenseConstraintPersist), tr);
									list.Add(new LicenseConstraint(persist));
								}
							}
							catch (Exception exception)
							{
								// Any failure logs the file name without its extension, with the
								// cause as the inner exception, and the loop goes on to the next
								// file.
								core.AddMessage(new Exception(string.Format("Ошибка при загрузке лицензии '{0}'", 
									Path.GetFileNameWithoutExtension(fileName)), exception).ToString());
							}
						}
					}

					_Licences = (ILicenseConstraint[])list.ToArray(typeof(ILicenseConstraint));
				}

				return _Licences;
			}
		}
	}

	public class LicenseConstraint : ILicenseConstraint
	{
		LicenseConstraintPersist persist;
		ILicenseConstraintBySchemeCategory[] _SchemeCategories;


		public LicenseConstraint(LicenseConstraintPersist persist)
		{
			this.persist = persist;
		}

		public string Name
		{
			get
			{
				return persist.Name;
			}
		}

		public string DisplayName
		{
			get
			{
				return persist.DisplayName;
			}
		}
		
		public DateTime ExpireDate
		{
			get
			{
				return persist.ExpireDate;
			}
		}
		
		public ILicenseConstraintBySchemeCategory[] SchemeCategories
		{
			get
			{
				// Categories are wrapped once; an empty category list gives an empty array because
				// Categories never returns null.
				if (_SchemeCategories == null)
				{
					ArrayList list = new ArrayList();

					foreach(LicenseConstraintCategoryPersist categoryPersist in persist.Categories)
					{
						list.Add(new LicenseConstraintByCategory(categoryPersist));
					}

					_SchemeCategories = (ILicenseConstraintBySchemeCategory[])list.ToArray(typeof(ILicenseConstraintBySchemeCategory));
				}
				return _SchemeCategories;
			}
		}
		
		public TimeSpan RuntimeInterval
		{
			get
			{
				return persist.RuntimeInterval;
			}
		}
		
		public int SchemeElementCount
		{
			get
			{
				return persist.SchemeElementCount;
			}
		}
		
		public string DriverDisplayName
		{
			get
			{
				return persist.DriverDisplayName;
			}
		}

		public string DriverName
		{
			get
			{
				return persist.DriverName;
			}
		}
	}

	public class LicenseConstraintByCategory : ILicenseConstraintBySchemeCategory
	{
		LicenseConstraintCategoryPersist persist;

		public LicenseConstraintByCategory(LicenseConstraintCategoryPersist persist)
		{
			this.persist = persist;
		}
		
		public string DisplayName
		{
			get
			{
				return persist.DisplayName;
			}
		}

		public int ElementCount
		{
			get
			{
				return persist.ElementCount;
			}
		}


		public string Name
		{
			get
			{
				return persist.Name;
			}
		}
	}

	#region LicenseConstraintPersist

	[System.Xml.Serialization.XmlRoot("License")]
	public class LicenseConstraintPersist
	{
		[System.Xml.Serialization.XmlAttribute("name")]
		public string Name;

		[System.Xml.Serialization.XmlAttribute("displayName")]
		public string DisplayName;

		public DateTime ExpireDate	= DateTime.MaxValue;

		[System.Xml.Serialization.XmlIgnore]
		public TimeSpan RuntimeInterval = TimeSpan.MaxValue;
		
		/// <summary>
		/// XmlSerializer does not carry a TimeSpan's value, so it is stored as text instead. For
		/// example, 1.12:00:00 parses to one day and twelve hours, and text that TimeSpan.Parse
		/// rejects fails that license's load.
		/// </summary>
		[System.Xml.Serialization.XmlElement("RuntimeInterval")]
		public string RuntimeInterval_ForXml
		{
			get {return RuntimeInterval.ToString();}
			set {RuntimeInterval = TimeSpan.Parse(value);}
		}

		LicenseConstraintCategoryPersist[] _Categories;
		[System.Xml.Serialization.XmlElement("Category")]
		public LicenseConstraintCategoryPersist[] Categories
		{
			get
			{
				if (_Categories == null)
				{
					// A null list is replaced by an empty array when read, so the getter never
					// returns null.
					_Categories = MetaTech.Library.Array<LicenseConstraintCategoryPersist>.Empty;
				}
				return _Categories;
			}
			set
			{
				_Categories = value;
			}
		}

		public int SchemeElementCount = int.MaxValue;
		
		public string DriverName;
		public string DriverDisplayName;
	}

	#endregion

	#region LicenseConstraintCategoryPersist

	public class LicenseConstraintCategoryPersist
	{
		public string Name;

		public string DisplayName;

		public int ElementCount;
	}

	#endregion
}
