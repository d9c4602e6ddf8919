/*
 * Reads and writes string settings in the configuration/appSettings section of an XML config file
 * through ConfigManagerDll instances, and answers static lookups against the running application's
 * appSettings. Lookups can convert values to int, float, bool, Guid or string lists, with a
 * default supplied by the caller. Every lookup, instance or static, goes through
 * GetValueWithDefault, which tries an override store created on first use through TabletDbProxy,
 * then the settings collection, then the default. Instance writers change the XmlDocument, save it
 * to disk, then apply the same change to the in-memory NameValueCollection so Settings matches the
 * file. Static properties build installation directories from configured keys or from defaults
 * under the client or server root, and end them with a directory separator.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Xml;
using NorraTix;

namespace BralaNor.RaldaNix.Utilities.Configuration
{
	/// <summary>
	/// Summary description for ConfigManager.
	/// </summary>
	public class ConfigManagerDll
	{
		/// <summary>
		/// Local file path of the loaded config; IsReadOnly and every Save use it.
		/// </summary>
		private string _configPath = null;
		/// <summary>
		/// In-memory copy of the whole file; it is saved back in full on each add, update or
		/// delete.
		/// </summary>
		private XmlDocument _configDoc = new XmlDocument();
		/// <summary>
		/// The appSettings element, which the constructor creates in memory if the file lacks it,
		/// so it is never null after construction.
		/// </summary>
		private XmlNode _appSettingsNode = null;
		/// <summary>
		/// Mirror of the add elements that have both key and value attributes; writers keep it in
		/// step with the document after each save.
		/// </summary>
		private NameValueCollection _settingsCollection = null;

		/// <summary>
		/// Instantiates a new ConfigManager using the passed config file.
		/// </summary>
		/// <param name="aConfigPath">Full System path to configuration file.</param>
		public ConfigManagerDll(string aConfigPath)
		{
			// The path must be non-null: StartsWith below would throw on null.
			this._configPath = aConfigPath;

			if (this._configPath.StartsWith("file:///"))
			{
				this._configPath = this._configPath.Replace("file:///","");
				this._configPath = this._configPath.Replace("/", DirSeparator.ToString());
			}

			FileStream fs = null;
			try 
			{
				//	Load the current configuration file and save the xml document and associated NameValueCollection of application settings.
				this._configDoc.XmlResolver = null;
				// A missing or unreadable file or invalid XML throws here, and the catch closes
				// the stream before rethrowing, so construction fails.
				fs = File.OpenRead(this._configPath);
				this._configDoc.Load(fs);
				fs.Close();
			}
			catch (Exception e){ if (fs != null) fs.Close(); throw e; }

			// An absolute search, so an appSettings element anywhere under a configuration element
			// is found, not only one under the root.
			this._appSettingsNode = this._configDoc.SelectSingleNode("//configuration/appSettings");
			// If the section is missing, it is added to the in-memory document only; the file
			// changes on the next successful write.
			if (this._appSettingsNode == null)
			{
				// An empty document gets a configuration root first, so DocumentElement below is
				// not null.
				if ( this._configDoc.DocumentElement == null)
					this._configDoc.AppendChild(this._configDoc.CreateNode(XmlNodeType.Element, "configuration", ""));

				this._appSettingsNode = this._configDoc.CreateNode(XmlNodeType.Element, "appSettings", "");
				this._configDoc.DocumentElement.AppendChild(this._appSettingsNode);
			}

			//copy settings to the collection
			XmlNodeList nl = this._appSettingsNode.SelectNodes("add[@key and @value]");
			// Only add elements that carry both attributes are copied; an add without a value is
			// skipped here but FindSettingsNode can still find it by key.
			this._settingsCollection = new NameValueCollection(nl.Count);

			foreach (XmlNode node in nl)
			{
				// NameValueCollection.Add appends rather than replaces, so two add elements with
				// key "a" and values "1" and "2" make Settings["a"] return "1,2".
				this._settingsCollection.Add(node.Attributes["key"].Value, node.Attributes["value"].Value);
			}

			////NOTE: no need to dispose/close the xmldoc - no resources used
		}

		/// <summary>
		/// Refreshes the file attributes on each call and tests only the read-only attribute, so a
		/// change made on disk after construction is seen.
		/// </summary>
		public bool IsReadOnly
		{
			get
			{
				bool ans = false;
				FileInfo fi = new FileInfo(this._configPath);
				fi.Refresh();
				if ((fi.Attributes & FileAttributes.ReadOnly) != 0)
				{
					ans = true;
				}
				return ans;
			}
		}

		/// <summary>
		/// Guard run first by every writer, so a read-only file is refused before the document is
		/// touched.
		/// </summary>
		private void ThrowExceptionIfReadOnly()
		{
			if (IsReadOnly) 
			{
				throw new System.Exception( 
					"Can't make changes to read-only config file found at " + 
					((this._configPath == null) ? "NULL" : this._configPath)
					);
			}
		}

		// find the 'add' node with the given key without building a query from the key
		private XmlNode FindSettingsNode(string key)
		{
			// Compares each key attribute as plain text rather than building an XPath query from
			// it, so quotes or other characters in the key cannot change the query; the first
			// match wins.
			foreach (XmlNode node in this._appSettingsNode.SelectNodes("add"))
			{
				XmlAttribute keyAttr = node.Attributes["key"];
				if (keyAttr != null && keyAttr.Value == key)
					return node;
			}
			return null;
		}

		// need to be able to write the config file at run-time
		public void AddConfigValue(string key, string newValue)
		{
			// AddConfigValue and UpdateConfigValue each hand off to the other depending on whether
			// the key exists, so either one acts as an upsert.
			ThrowExceptionIfReadOnly();

			// if not exist, add value, if exists - delegate to update values
			XmlNode settingsNode = FindSettingsNode(key);
			// New key: append an add element, save the whole document, then add to the collection,
			// so the collection changes only once the save has succeeded.
			if (settingsNode == null)
			{
				XmlElement newSettingsNode = this._configDoc.CreateElement("add");
				newSettingsNode.SetAttribute("key", key);
				newSettingsNode.SetAttribute("value", newValue);
				this._appSettingsNode.AppendChild(newSettingsNode);
				// Save writes back to the path that was loaded, after any file URI was converted
				// in the constructor.
				this._configDoc.Save(this._configPath);
				this._settingsCollection.Add(key, newValue);
			}
			else
				UpdateConfigValue(key, newValue);
		}
		/// <summary>
		/// Changes the value attribute of the first add element whose key matches, saves, then sets
		/// the collection entry; the indexer replaces any combined values for that key.
		/// </summary>
		public void UpdateConfigValue(string key, string newValue)
		{
			ThrowExceptionIfReadOnly();

			XmlNode settingsNode = FindSettingsNode(key);
			if (settingsNode != null)
			{
				// Assumes the matched add element has a value attribute.
				settingsNode.Attributes.GetNamedItem("value").Value = newValue;
				this._configDoc.Save(this._configPath);
				this._settingsCollection[key] = newValue;
			}
			else
				AddConfigValue(key, newValue);
		}
		/// <summary>
		/// Deleting a key that does not exist does nothing and does not touch the file, but the
		/// read-only check still runs and can throw.
		/// </summary>
		public void DeleteConfigValue(string key)
		{
			ThrowExceptionIfReadOnly();

			XmlNode deleteSettingsNode = FindSettingsNode(key);
			if (deleteSettingsNode != null)
			{
				this._appSettingsNode.RemoveChild(deleteSettingsNode);
				this._configDoc.Save(this._configPath);
				this._settingsCollection.Remove(key);  // very important that collection be updated to match disk, as caller will assume.
			}
		}

		/// <summary>
		/// Returns the live collection, not a copy; a caller who changes it alters what GetValue
		/// returns without changing the file.
		/// </summary>
		public NameValueCollection Settings
		{
			get
			{
				return this._settingsCollection;
			}
		}
		/// <summary>
		/// Missing keys give an empty string, not null.
		/// </summary>
		public string GetValue(string pKeyName)
		{
			return GetValue(pKeyName, "");
		}
		public string GetValue(string pKeyName, string defaultValue)
		{
			return GetValueWithDefault(this.Settings, pKeyName, defaultValue);
		}
		/// <summary>
		/// The default is turned into a string and parsed back; a stored value such as "abc" makes
		/// Convert.ToInt32 throw FormatException instead of returning the default.
		/// </summary>
		public int GetValue(string pKeyName, int defaultValue)
		{
			return System.Convert.ToInt32( this.GetValue(pKeyName, defaultValue.ToString()) );
		}
		/// <summary>
		/// Both the ToString of the default and Single.Parse use the current culture, so the round
		/// trip is consistent on one machine.
		/// </summary>
		public float GetValue(string pKeyName, float defaultValue)
		{
			return System.Single.Parse( this.GetValue(pKeyName, defaultValue.ToString()) );
		}
		/// <summary>
		/// Empty or missing key returns defaultValue; a present but malformed value returns
		/// Guid.Empty rather than defaultValue.
		/// </summary>
		public System.Guid GetValue(string pKeyName, System.Guid defaultValue)
		{
			System.Guid retVal = defaultValue;
			string stringVal = this.GetValue(pKeyName, ""); 
	
			if (stringVal.Length != 0)
			{
				try
				{
					retVal = new System.Guid(stringVal);
				}
				catch(System.Exception )
				{
					// not a guid format.
					retVal = System.Guid.Empty;
				}
			}
			return retVal;
		}
		/// <summary>
		/// Convert.ToBoolean accepts only "True" or "False" in any case, possibly padded with
		/// spaces; "1" or "yes" throws FormatException.
		/// </summary>
		public bool GetValue(string pKeyName, bool defaultValue)
		{
			return System.Convert.ToBoolean( GetValue(pKeyName, defaultValue.ToString()) );
		}
		#region Public STATIC Funcs

		// STATIC INTERFACES
		public static string GetAppConfigValue(string pKeyName)
		{
			// Static lookups read the running application's appSettings through
			// ConfigurationSettings, not a file loaded by an instance.
			return GetAppConfigValue(pKeyName, "");
		}
		public static string GetAppConfigDirectoryPath(string pKeyName, string defaultValue)
		{
			return GetAppConfigDirectoryPath(pKeyName, defaultValue, false);
		}
		/// <summary>
		/// Returns a path ending in DirSeparator, or null. For example, a configured "E:\Data"
		/// gives "E:\Data\". A key set to an empty string gives null. With onlyIfPathExists true, a
		/// folder that does not exist also gives null.
		/// </summary>
		public static string GetAppConfigDirectoryPath(string pKeyName, string defaultValue, bool onlyIfPathExists)
		{
			string ans = null;
			string path = null;
			try 
			{
				// Any failure while reading the setting, including one from the override store
				// path, falls back to defaultValue.
				path = GetAppConfigValue(pKeyName, defaultValue);
			}
			catch
			{
				path = defaultValue;
			}

			// make sure destination directory is slash terminated
			if (path != null && path.Length > 0)
				if (System.IO.Directory.Exists(path) || onlyIfPathExists==false)
					ans = path;

			// Appends the separator only when it is missing, so a default that already ends with
			// it is returned unchanged.
			if (ans != null && ans[ans.Length-1] != DirSeparator)
				ans += DirSeparator.ToString();
			
			return ans;
		}	

		/// <summary>
		/// Lookup order: any non-null override value, even an empty one, wins; next the collection
		/// entry; and only when both are null, defaultValue.
		/// </summary>
		protected static string GetValueWithDefault(System.Collections.Specialized.NameValueCollection pCollection, string pKeyName, string defaultValue)
		{
			string retVal = defaultValue;

			// first, check override store (tablet DB key)
			string overrideVal = TryGetConfigOverrideValue(pKeyName);
			// The override helper swallows its own failures and returns null, so a broken override
			// store never stops the fallback to the collection.
			if (overrideVal != null)
				return overrideVal;

			// next, try the collection key 'pKeyName'
			string value = pCollection[pKeyName];
	
			if (value != null)
				retVal = value;

			return retVal;
		}
		/// <summary>
		/// Unlike the ILogWriter overloads, this one lets exceptions from the lookup reach the
		/// caller.
		/// </summary>
		public static string GetAppConfigValue(string pKeyName, string defaultValue)
		{
			return GetValueWithDefault(System.Configuration.ConfigurationSettings.AppSettings, pKeyName, defaultValue);
		}
		/// <summary>
		/// Any exception during the lookup is logged at Warn and defaultValue is returned; pLog
		/// must be non-null for that path.
		/// </summary>
		public static string GetAppConfigValue(string pKeyName, string defaultValue, ILogWriter pLog)
		{
			string retVal = defaultValue;
			try
			{
				retVal = GetValueWithDefault(System.Configuration.ConfigurationSettings.AppSettings, pKeyName, defaultValue);
			}
			catch (System.Exception ex)
			{
				// Calls defaultValue.ToString(), so this log line needs a non-null default.
				pLog.Log("GetAppConfigValue: Exception thrown reading string from existing config value, returning default (" + defaultValue.ToString() + ") instead. KeyName = " + pKeyName + ". Ex = " + ex.Message, LogLevel.Warn);
			}
			
			return retVal;

		}
		public static int GetAppConfigValue(string pKeyName, int defaultValue)
		{
			return System.Convert.ToInt32( GetAppConfigValue(pKeyName, defaultValue.ToString()) );
		}
		/// <summary>
		/// Logs and returns defaultValue when the stored text is not a valid Int32. For example,
		/// "12x" logs a warning and returns the default, while "42" returns 42.
		/// </summary>
		public static int GetAppConfigValue(string pKeyName, int defaultValue, ILogWriter pLog)
		{
			int retVal = defaultValue;
			// The string overload with the log handles read errors, so only conversion errors
			// reach the catch below.
			string strVal = GetAppConfigValue(pKeyName, defaultValue.ToString(), pLog);
			try
			{
				retVal = System.Convert.ToInt32(strVal);
			}
			catch (System.Exception ex)
			{
				pLog.Log(GetConfigValueErrorMsg("Int32", pKeyName, strVal, defaultValue.ToString(), ex.Message), LogLevel.Warn);
			}
			return retVal;
		}
		/// <summary>
		/// A stored value that Single.Parse cannot read throws FormatException to the caller.
		/// </summary>
		public static float GetAppConfigValue(string pKeyName, float defaultValue)
		{
			return System.Single.Parse( GetAppConfigValue(pKeyName, defaultValue.ToString()) );
		}
		public static float GetAppConfigValue(string pKeyName, float defaultValue, ILogWriter pLog)
		{
			float retVal = defaultValue;
			string strVal = GetAppConfigValue(pKeyName, defaultValue.ToString(), pLog);
			try
			{
				retVal = System.Single.Parse(strVal);
			}
			catch (System.Exception ex)
			{
				pLog.Log(GetConfigValueErrorMsg("float", pKeyName, strVal, defaultValue.ToString(), ex.Message), LogLevel.Warn);
			}
			return retVal;
		}
		public static bool GetAppConfigValue(string pKeyName, bool defaultValue)
		{
			return System.Convert.ToBoolean( GetAppConfigValue(pKeyName, defaultValue.ToString()) );
		}
		/// <summary>
		/// Conversion failures are logged and give defaultValue; the read itself uses the overload
		/// without a log, so read errors still propagate.
		/// </summary>
		public static bool GetAppConfigValue(string pKeyName, bool defaultValue, ILogWriter pLog)
		{
			bool retVal = defaultValue;
			string strVal = GetAppConfigValue(pKeyName, defaultValue.ToString());
			try
			{
				retVal = System.Convert.ToBoolean(strVal);
			}
			catch (System.Exception ex)
			{
				pLog.Log(GetConfigValueErrorMsg("bool", pKeyName, strVal, defaultValue.ToString(), ex.Message), LogLevel.Warn);
			}
			return retVal;
		}
		/// <summary>
		/// Same rules as the instance Guid getter: empty or missing gives defaultValue, and a
		/// malformed value gives Guid.Empty.
		/// </summary>
		public static System.Guid GetAppConfigValue(string pKeyName, System.Guid defaultValue)
		{
			System.Guid retVal = defaultValue;
			string stringVal = GetAppConfigValue(pKeyName, ""); 
	
			if (stringVal.Length != 0)
			{
				try
				{
					retVal = new System.Guid(stringVal);
				}
				catch (System.Exception )
				{
					// not a guid format.
					retVal = System.Guid.Empty;
				}
			}
			return retVal;
		}
		/// <summary>
		/// Unlike the version without a log, a malformed Guid keeps defaultValue and logs a
		/// warning.
		/// </summary>
		public static System.Guid GetAppConfigValue(string pKeyName, System.Guid defaultValue, ILogWriter pLog)
		{
			System.Guid retVal = defaultValue;
			string stringVal = GetAppConfigValue(pKeyName, "", pLog); 
	
			if (stringVal.Length != 0)
			{
				try
				{
					retVal = new System.Guid(stringVal);
				}
				catch (System.Exception ex)
				{
					// not a guid format.
					pLog.Log(GetConfigValueErrorMsg("Guid", pKeyName, stringVal, defaultValue.ToString(), ex.Message), LogLevel.Warn);
				}
			}
			return retVal;
		}
		/// <summary>
		/// Shared warning text for the conversion failures that the ILogWriter overloads log.
		/// </summary>
		private static string GetConfigValueErrorMsg(string pType, string pKeyName, string pConfigValue, string pDefaultValue, string pExMsg)
		{
			return "GetAppConfigValue: Exception thrown converting string (" + pConfigValue + ") to " + pType + ", returning default (" + pDefaultValue + ") instead.  KeyName = " + pKeyName + ". Ex = " + pExMsg;
		}


		/// <summary>
		/// Default list separator, so "DWG;DXF" splits into two entries.
		/// </summary>
		private static char StdStringListDelimitChar { get { return ';'; } }

		public static string[] GetAppConfigValue(string pKeyName, string[] defaultValue)
		{
			return GetAppConfigValue(pKeyName, defaultValue, StdStringListDelimitChar);
		}

		/// <summary>
		/// Passing a null default makes a missing key easy to tell apart. For example, an absent
		/// key returns defaultValue, "a;b" returns {"a","b"}, and a key set to "" returns a
		/// one-element array holding "".
		/// </summary>
		public static string[] GetAppConfigValue(string pKeyName, string[] defaultValue, char pListDelimChar)
		{
			string[] retVal = defaultValue;
			string listString = GetAppConfigValue(pKeyName, (string)null);
			if (listString != null)
				retVal = listString.Split(pListDelimChar);
			return retVal;
		}
		/// <summary>
		/// Same key as LogFileDirectory, but the default sits under ServerRootDirectory whatever
		/// IsClient says.
		/// </summary>
		public static string LogFileDirectoryForServer
		{
			get
			{
				return GetAppConfigDirectoryPath("LogFileDirectory", System.IO.Path.Combine(ServerRootDirectory, "Logs") + System.IO.Path.DirectorySeparatorChar);
			}
		}

		#endregion

		#region AppLog

		/// <summary>
		/// Cached handle for the Application event log; it stays null when creation fails, so the
		/// next access tries again.
		/// </summary>
		static System.Diagnostics.EventLog _appLog = null;
		static private System.Diagnostics.EventLog AppLog
		{
			get
			{
				if (_appLog == null)
				{
					try
					{
						_appLog = new System.Diagnostics.EventLog("Application");
						_appLog.Source = "WELDETOConfigManagerDll";
					}
					catch (System.Exception )
					{
						// this cannot log ANY errors, as an error would cause it to try and log the error - resulting in an infinite loop.
						_appLog = null;
					}
				}

				return _appLog;
			}
		}

		/// <summary>
		/// Writes an Error entry prefixed with the AppDomain name. Any failure, including a null
		/// AppLog, is rethrown as an Exception that carries the original message.
		/// </summary>
		static private void EventLogWriteError(string pMessage)
		{
			const System.Diagnostics.EventLogEntryType err = System.Diagnostics.EventLogEntryType.Error;

			try
			{
				AppLog.WriteEntry(System.AppDomain.CurrentDomain.FriendlyName + " : " + pMessage, err);
			}
			catch (System.Exception ex)
			{
				throw new System.Exception("Could not write to Application Event Log (EX=" + ex.Message + ").  Message to be written was : " + pMessage );
			}
		}

		#endregion


		#region OS flags
		/// <summary>
		/// Set before the version is read, so the check runs at most once even if it fails.
		/// </summary>
		static private bool _osChecksDone = false;
		static private bool _isVista = false;
		/// <summary>
		/// Fills _isVista from the OS major version, once per process.
		/// </summary>
		static private void InitOSCheckFlags()
		{
			if (! _osChecksDone)
			{
				_osChecksDone = true;

				int majorVersion = 0;
				try
				{
					// THIS WILL WORK FOR
					// Windows NT 5.1	XP
					// Windows NT 6.1	Windows 7
					// Windows NT 6.0	Windows Vista
					// Windows NT 5.2	Windows Server 2003 (Compatibility mode will tell it to 5.2 instead of 6.x)

					// see http://msdn.microsoft.com/en-us/library/ms724833(VS.85).aspx
					majorVersion = System.Environment.OSVersion.Version.Major;
				}
				catch (System.Exception ex)
				{
					majorVersion = 0;	// causes assumption about 'not vista'
					EventLogWriteError("Exception trying to get OSVersion - assuming XP and continuing. EX= " + ex.Message);
				}

				// For example, major version 6 or 10 sets the flag, and 5 or the fallback 0 leaves
				// it false.
				if (majorVersion >= 6)	// look for 6.x - Vista or newer.
					_isVista = true;
			}
		}

		/// <summary>
		/// An exception from EventLogWriteError inside the first check reaches this caller; later
		/// calls return false because the check counts as done.
		/// </summary>
		static public bool IsVistaOS
		{
			get
			{
				InitOSCheckFlags();
				return _isVista;
			}
		}

		#endregion

		#region Public items
		/// <summary>
		/// Read again on each access: an explicit IsClient setting wins, and a non-boolean value
		/// throws. Without the key, the result is whether the client root folder exists.
		/// </summary>
		public static bool IsClient
		{
			get
			{
				bool isClient = false;

				string clientStr = GetAppConfigValue("IsClient", "");
				if (clientStr != "")
					isClient = System.Convert.ToBoolean( clientStr );
				else
					// base decision on folder presence
					isClient = Directory.Exists(ClientRootDirectory);

				return isClient;
			}
		}
		/// <summary>
		/// Root for most of the directory defaults below; it is recomputed on each access, so a
		/// config or folder change takes effect at once.
		/// </summary>
		public static string BralaNorRoot
		{
			get
			{
				string bralaNorRoot = null;
	
				if (IsClient)
					bralaNorRoot = ClientRootDirectory;
				else
					bralaNorRoot = ServerRootDirectory;
			
				return bralaNorRoot;
			}
		}
		/// <summary>
		/// The default is built from ClientRootVolume and fixed folder names and already ends in a
		/// separator; with volume 'C' on Windows it starts "C:\Program Files\".
		/// </summary>
		public static string ClientRootDirectory
		{
			get
			{
				// return common installation directory
				return GetAppConfigDirectoryPath("ClientRootDirectory", ClientRootVolume.ToString() + ConfigManagerDll.VolSeparator + ConfigManagerDll.DirSeparator + "Program Files" +
					ConfigManagerDll.DirSeparator + "BralaNor" + ConfigManagerDll.DirSeparator);
			}
		}

		/// <summary>
		/// The default is the server volume root plus one fixed folder, ending in a separator; the
		/// ServerRootDirectory key overrides it.
		/// </summary>
		public static string ServerRootDirectory
		{
			get
			{
				// return common installation directory
				return GetAppConfigDirectoryPath("ServerRootDirectory", ServerRootVolume.ToString() + ConfigManagerDll.VolSeparator + ConfigManagerDll.DirSeparator + 
					"WELDETOServer" + ConfigManagerDll.DirSeparator);
			}
		}

		/// <summary>
		/// Must be exactly one character: "C" gives 'C', while "CD" or an empty value throws
		/// instead of falling back to 'C'.
		/// </summary>
		public static char ClientRootVolume
		{
			get
			{
				char ret = 'C';
				// return common installation directory
				string retStr = GetAppConfigValue("ClientRootVolume", "C");	// format should be "C"
				if (retStr.Length == 1)
					ret = retStr[0];
				else
					throw new System.Exception("ClientRootVolume key must be set to a single drive letter - not '" + retStr + "'");
				return ret;
			}
		}

		/// <summary>
		/// Same single-character rule as ClientRootVolume, with 'D' as the default.
		/// </summary>
		public static char ServerRootVolume
		{
			get
			{
				char ret = 'D';
				// return common installation directory
				string retStr = GetAppConfigValue("ServerRootVolume", "D");	// format should be "D"
				if (retStr.Length == 1)
					ret = retStr[0];
				else
					throw new System.Exception("ServerRootVolume key must be set to a single drive letter - not '" + retStr + "'");
				return ret;
			}
		}

		/// <summary>
		/// Platform separator used for every trailing-slash check in this class.
		/// </summary>
		public static char DirSeparator
		{
			get
			{
				return System.IO.Path.DirectorySeparatorChar;
			}
		}

		public static char VolSeparator
		{
			get
			{
				return System.IO.Path.VolumeSeparatorChar;
			}
		}
		
		/// <summary>
		/// Parsed again from a fixed literal on each access; the value never changes.
		/// </summary>
		public static System.Guid SupportUserKey
		{
			get
			{
				return new System.Guid("{AAAAAAAA-AAAA-AAAA-AAAA-AAAAAAAAAAAA}");
			}
		}

		/// <summary>
		/// Read as a plain value, so no trailing separator is added; the default sits in
		/// BinDirectory.
		/// </summary>
		static public string PhoneBookConfigPath
		{
			get
			{
				return GetAppConfigValue("PhoneBookConfigPath", Path.Combine(BinDirectory,"PhoneBook.config"));
			}
		}

		/// <summary>
		/// A file path, not a directory, so it uses GetAppConfigValue and gets no separator
		/// appended.
		/// </summary>
		static public string NotifyRulesFilePath
		{
			get
			{
				string notifyDir = Path.Combine(BralaNorRoot, "WELDETONotification");
				return GetAppConfigValue("NotifyRulesFilePath", Path.Combine(notifyDir,"Notification.xml"));
			}
		}
		/// <summary>
		/// Default is the Logs folder under the client or server root, chosen by IsClient.
		/// </summary>
		public static string LogFileDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("LogFileDirectory", Path.Combine(BralaNorRoot, "Logs") + DirSeparator);		// Logger users need slash term.
			}
		}
		public static string DocumentUploadsDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("DocumentUploadsDirectory", Path.Combine(TempDirectory, "DocumentUploads") + DirSeparator);	// _different_ code treats with or without slash
			}
		} 
		
		#region Client only
		/// <summary>
		/// Also the base for DocumentUploadsDirectory, WebAdminEnvelopeDirectory and
		/// TempDLLMDirectory defaults, so setting TempDirectory moves them too.
		/// </summary>
		public static string TempDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("TempDirectory", Path.Combine(BralaNorRoot, "Temp") + DirSeparator);		// Filtext needs slash term.
			}
		}
		public static string EnvelopeWorkDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("EnvelopeWorkDirectory", Path.Combine(BralaNorRoot, "Envelope") + DirSeparator);	// Required for forms upload to work
			}
		}
		public static string WebAdminEnvelopeDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("WebAdminEnvelopeDirectory", Path.Combine(TempDirectory, "Envelopes") + DirSeparator);		// currently treats with either
			}
		}
		public static string WebAdminRootDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("WebAdminRootDirectory", Path.Combine(BralaNorRoot, "WELDETOWebAdmin") + DirSeparator);		// currently treats with either
			}
		}
		/// <summary>
		/// Base for the PhoneBook, Plugins, ClientRendererPlugins and Install defaults.
		/// </summary>
		public static string BinDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("BinDirectory", Path.Combine(BralaNorRoot, "Bin") + DirSeparator);
			}
		}
		public static string HelpDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("HelpDirectory", Path.Combine(BralaNorRoot, "Help") + DirSeparator);
			}
		}
		public static string CadDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("CADStorageRoot", Path.Combine(BralaNorRoot, "CAD") + DirSeparator);
			}
		}
		public static string FormsDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("FormStorageRoot", Path.Combine(BralaNorRoot, "Forms") + DirSeparator);
			}
		}
		public static string FormDraftRootDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("FormDraftRootDirectory", Path.Combine(BralaNorRoot, "FormDrafts") + DirSeparator);
			}
		}
		// structured plugins (with subdirs and manifest.xml)
		public static string PluginsDirectory
		{
			get
			{
				// The key is "Plugins", not the property name.
				return GetAppConfigDirectoryPath("Plugins", Path.Combine(BinDirectory, "Plugins") + DirSeparator);
			}
		}
		// for client-side structured plugins (with subdirs and manifest.xml)
		public static string ClientRendererPluginsDirectory
		{
			get
			{
				// With no key set, client renderer plugins share BinDirectory itself.
				return GetAppConfigDirectoryPath("ClientRendererPluginsDirectory", BinDirectory);
			}
		}
		public static string TempDLLMDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("TempDLLMDirectory", Path.Combine(TempDirectory, "DownloadListManager") + DirSeparator);
			}
		}
		public static string TransferDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("TransferDirectory", Path.Combine(BralaNorRoot, "Transfer") + DirSeparator);
			}
		}
		public static string UpdateDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("UpdateFolder", Path.Combine(BralaNorRoot, "Update") + DirSeparator);
			}
		}
		public static string UpdateBackupDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("UpdateBackupDirectory", Path.Combine(Path.Combine(BralaNorRoot, "Backup"), "Update") + DirSeparator);
			}
		}
		public static string UpdateTransferDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("UpdateTransfer", Path.Combine(BralaNorRoot, "UpdateTransfer") + DirSeparator);
			}
		}
		public static string UpdaterDllPath
		{
			get
			{
				return GetAppConfigDirectoryPath("UpdaterDllPath", Path.Combine(Path.Combine(BralaNorRoot, "Bin"), "Updater") + DirSeparator);
			}
		}

		/// <summary>
		/// With no key set, this is the same path as BinDirectory.
		/// </summary>
		public static string InstallDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("InstallDirectory", BinDirectory);
			}
		}
		public static string GpsDataTransferFileName
		{
			get
			{
				return "gpsdata.csv";
			}
		}
		/// <summary>
		/// Builds a DirectoryInfo for the $GPS folder under DataStorageDirectory without creating
		/// it on disk; a DataStorageDirectory key set to an empty string yields null there and
		/// makes Path.Combine throw.
		/// </summary>
		public static System.IO.DirectoryInfo GpsCurrentPositionFilesOutputFolder
		{
			get
			{
				string path = System.IO.Path.Combine(DataStorageDirectory, "$GPS");
				System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path);
				return di;
			}
		}
		public static string DataStorageDirectory
		{
			get
			{
				return GetAppConfigDirectoryPath("DataStorageDirectory", Path.Combine(BralaNorRoot, "DataStorage") + DirSeparator);
			}
		}
		/// <summary>
		/// The defaults are used only when the key is absent; a configured "DWG;PDF" replaces the
		/// whole list.
		/// </summary>
		public static string[] CadFileExtensions
		{
			get
			{
				string[] stdDefaults = { "DWG", "DXF", "VDF", "VDI", "WMF", "EMF" };
				return GetAppConfigValue("CadFileExtensions", stdDefaults);
			}
		}
		#endregion

		#endregion


		// the 'tablet DB' key store
		private static IConfigSource _configOverride = null;
		/// <summary>
		/// Once the proxy constructor has thrown, this stays true for the life of the process and
		/// overrides are never tried again.
		/// </summary>
		private static bool _bConfigOverrideCreateFailed = false;
		private static IConfigSource ConfigOverride
		{
			get
			{
				if (_bConfigOverrideCreateFailed)
				{
					return null;
				}

				// IsValid is checked on each access while no proxy exists, so a false result or an
				// exception from it is not cached and the check runs again on the next lookup.
				if (_configOverride == null && TabletDbProxy.IsValid)	// only try once, as the contructor may throw an exception (missing assembly, etc)
				{
					try
					{
						_configOverride = new TabletDbProxy();
					}
					catch
					{
						_bConfigOverrideCreateFailed = true;
						return null;
					}
				}

				return _configOverride;
			}
		}

		/// <summary>
		/// Turns any failure, including reflection or proxy errors from ConfigOverride, into null,
		/// which GetValueWithDefault reads as "no override".
		/// </summary>
		private static string TryGetConfigOverrideValue(string pKey)
		{
			try
			{
				if (ConfigOverride != null)
					return ConfigOverride.GetValue(pKey);
				return null;
			}
			catch
			{
				return null;
			}
		}

	}	//End Class

	/// <summary>
	/// these need to be coded in C# to compile - the 4 objects share no common base.
	/// </summary>
	public class TabletDbProxy : IConfigSource
	{
		// internal members
		private object _configInstance = null;
		/// <summary>
		/// GetValue(string) of the reflected configuration type, bound once in the constructor and
		/// invoked on _configInstance for each lookup.
		/// </summary>
		private System.Reflection.MethodInfo _getConfigMethod = null;

		/// <summary>
		/// Loads the data access assembly by name and binds its types through reflection, so this
		/// library needs no compile-time reference to it. A failed lookup is logged and throws
		/// ApplicationException.
		/// </summary>
		public TabletDbProxy()
		{
			if (IsValid)
			{
				// create proxy objects
				const string DA_HELPER = "WELDETODataAccessHelper";
				System.Reflection.Assembly dal = System.Reflection.Assembly.Load(DA_HELPER);
				RequireReflectedObject(dal, "Could not load " + DA_HELPER);
				// Type names are matched exactly, including namespace.
				System.Type tabletKeyType = dal.GetType("BralaNor.RaldaNix.DataAccess.Utilities.TabletKey");
				RequireReflectedObject(tabletKeyType, "Could not find type TabletKey");
				System.Type tabletConfigType = dal.GetType("BralaNor.RaldaNix.DataAccess.Utilities.TabletConfigurationFromDB");
				RequireReflectedObject(tabletConfigType, "Could not find type TabletConfigurationFromDB");

				// get static methods
				System.Reflection.MethodInfo tabletKeyGetKeyMethod = tabletKeyType.GetMethod("Create", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
				RequireReflectedObject(tabletKeyGetKeyMethod, "Could not find TabletKey.Create(Guid)");

				// get objects
				string tabletIDStr = GetTabletIDFromDatabaseIfPossible();
				// A null or malformed ID makes the Guid constructor throw; ConfigOverride catches
				// that and stops trying.
				System.Guid tabletIDGuid = new System.Guid(tabletIDStr);
				// Static TabletKey.Create is called with the Guid, and its result is the only
				// constructor argument for the configuration object.
				object tabletKeyInstance = tabletKeyGetKeyMethod.Invoke(null, new object[]{tabletIDGuid});

				// set our internal object
				_configInstance = System.Activator.CreateInstance(
					tabletConfigType,
					new object[]{tabletKeyInstance}
					);

				// get methods of our internal object
				_getConfigMethod = tabletConfigType.GetMethod("GetValue", new System.Type[]{ typeof(string) });
				// Requires an overload that takes exactly one string.
				RequireReflectedObject(_getConfigMethod, "Could not find TabletConfigurationFromDB.GetValue(string)");
			}
			else
			{
				throw new System.Exception("TalbetDbProxy.IsValid returned false, therefore, not loading WELDETODataAccessHelper assembly");
			}
		}
		/// <summary>
		/// Exceptions thrown inside the reflected method arrive wrapped in
		/// TargetInvocationException; a non-string result fails the cast.
		/// </summary>
		public string GetValue(string pKey)
		{
			return (string) _getConfigMethod.Invoke(_configInstance, new object[]{pKey});
		}

		// handle nulls for TabletData use
		public static string GetTabletIDFromDatabaseIfPossible()
		{
			// Found by reflection in the same way; the static method is called with the logger
			// from GetDoNothingLog as its one argument.
			const string utl = "WELDETOUtilities";
			System.Reflection.Assembly util = System.Reflection.Assembly.Load(utl);
			RequireReflectedObject(util, "Could not load " + utl);
			System.Type tabletDataType = util.GetType("BralaNor.RaldaNix.Utilities.Client.TabletData");
			RequireReflectedObject(tabletDataType, "Could not find type TabletData");
			System.Reflection.MethodInfo tabletDataGetTabletIDMethod = tabletDataType.GetMethod("GetTabletIDFromDatabaseIfPossible", 
				System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
			RequireReflectedObject(tabletDataGetTabletIDMethod, "Could not find TabletData.GetTabletIDFromDatabaseIfPossible()");
			// Returns the ID string, or null, which IsValid treats as "no tablet ID available".
			return (string) tabletDataGetTabletIDMethod.Invoke(null, new object[]{GetDoNothingLog()});
		}

		/// <summary>
		/// Reads the static DoNothingLog property of NorraTix.CLog by reflection and returns that
		/// object untyped.
		/// </summary>
		private static object GetDoNothingLog()
		{
			const string fl = "NorraTix";
			System.Reflection.Assembly log = System.Reflection.Assembly.Load(fl);
			RequireReflectedObject(log, "Could not load WELDETOUtilities");
			System.Type logType = log.GetType("NorraTix.CLog");
			RequireReflectedObject(logType, "Could not find type NorraTix.CLog");
			System.Reflection.PropertyInfo doNothingLogProperty = logType.GetProperty("DoNothingLog", 
				System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
			RequireReflectedObject(doNothingLogProperty, "Could not find CLog.DoNothingLog");
			return doNothingLogProperty.GetValue(null, null);
		}

		// don't want to invoke a new exception if the DB is not connected, just let the registry take care of things.
		public static bool IsValid
		{
			get
			{
				// Exceptions from the ID lookup are not caught here and reach the caller.
				bool isValid = true;
				if (GetTabletIDFromDatabaseIfPossible() == null)
					isValid = false;
				return isValid;
			}
		}

		/// <summary>
		/// Writes an Error entry to the Application event log before throwing ApplicationException,
		/// so a failed reflection lookup leaves a trace even if the caller swallows the exception.
		/// </summary>
		private static void RequireReflectedObject(object pObj, string pMessage)
		{
			if (pObj == null)
			{
				System.Diagnostics.EventLog appLog = new System.Diagnostics.EventLog("Application");
				appLog.Source = "NorraTix";
				appLog.WriteEntry("TabletDBProxy : " + pMessage, System.Diagnostics.EventLogEntryType.Error);
				appLog.Close();
				throw new System.ApplicationException(pMessage);
			}
		}
	}

	/// <summary>
	/// used internally to handle optional alternate stores for ConfigManagerDLL
	/// </summary>
	public interface IConfigSource
	{
		/// <summary>
		/// Returning null means "no value for this key", and the lookup then falls back to the
		/// regular settings.
		/// </summary>
		string GetValue(string pKey);
	}
}
