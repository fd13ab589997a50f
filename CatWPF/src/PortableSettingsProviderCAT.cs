using System;
using System.Configuration;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;
using System.IO;
using System.Windows.Forms;

public class PortableSettingsProviderCAT : SettingsProvider
{
	private const string SETTINGSROOT = "Settings";

	public override void Initialize(string name, NameValueCollection col)
	{
		// invoke initialize on the inherited SettingsProvider class
		base.Initialize(this.ApplicationName, col);
	}

	public override string ApplicationName
	{
		get
		{
			if (Application.ProductName.Trim().Length > 0)
			{
				return Application.ProductName;
			}
			else
			{
				FileInfo fi = new System.IO.FileInfo(Application.ExecutablePath);
				return fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length);
			}
		}
		set
		{
			//do nothing
		}
	}

	public override string Name
	{
		get
		{
			return "PortableSettingsProviderCAT";
		}
	}

	public virtual string GetAppSettingsPath()
	{
		//used when determining where to store the settings
		return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\MiroLix Systems\\";
    }

	public virtual string GetAppSettingsFilename()
	{
		//used to determine the filename for the settings file
		return "CAT.settings";
    }

	public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection propvals)
	{
		//iterate through the settings to be stored
		foreach (SettingsPropertyValue propVal in propvals)
		{
			SetValue(propVal);
		}
		try
		{
			//do the save - a different method is used to retrieve
			Directory.CreateDirectory(GetAppSettingsPath());
			SettingsXML.Save(Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename()));
		}
		catch (Exception ex)
		{
			MessageBox.Show("The settings could not be saved to " + GetAppSettingsPath() + ": " + ex.Message,
				"SmartSDR CAT Settings Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

    }

	public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection props)
	{
		//create new collection of settings property values
		SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();

		//iterate through the settings to be retrieved
		foreach (SettingsProperty setting in props)
		{
			SettingsPropertyValue value = new SettingsPropertyValue(setting);
			value.IsDirty = false;
			value.SerializedValue = GetValue(setting);
			values.Add(value);
		}
		return values;
	}

	private XmlDocument SettingsXML
	{
		get
		{
			//if we can't load the settings we'll restore from the backup
			//preserve all the previously created settings if possible

			if (_settingsXML == null)
			{
				_settingsXML = new XmlDocument();
				string path = Path.Combine(GetAppSettingsPath(), GetAppSettingsFilename());
				string backup_path = path + ".backup";

				try
				{
					//load the current settings file
					_settingsXML.Load(path);

					//save to the backup
					File.Copy(path, backup_path, true);
				}
				catch (Exception)
				{
					//load the backup
					if (File.Exists(backup_path))
					{
						//get the backup settings file
						try
						{
							File.Copy(backup_path, path, true);

							//reload the new settings
							_settingsXML = new XmlDocument();
							_settingsXML.Load(path);
						}
						catch (Exception)
						{
							//save to blank
							CreateNewSettings();
						}
					}
					else
					{
						CreateNewSettings();
					}
				}
			}
			return _settingsXML;
		}
	}
	XmlDocument _settingsXML;

	private void CreateNewSettings()
	{
		_settingsXML = new XmlDocument();

		XmlDeclaration xmldecl;
		xmldecl = _settingsXML.CreateXmlDeclaration("1.0", "utf-8", string.Empty);
		_settingsXML.AppendChild(xmldecl);

		//create the root element
		XmlNode rootNode = null;
		rootNode = _settingsXML.CreateNode(System.Xml.XmlNodeType.Element, SETTINGSROOT, "");
		_settingsXML.AppendChild(rootNode);
	}

	// Loads configuration
	private string GetValue(SettingsProperty setting)
	{
		string ret = "";

		//try to read the value out from settings
		try
		{
			if (IsRoaming(setting))
			{
				XmlNode settingNode = SettingsXML.SelectSingleNode("Settings/" + setting.Name);

				if (settingNode != null)
				{
					//return the value
					ret = settingNode.InnerText;
				}
				else
				{
					//crap, its not there
					//so return the default for the setting
					if (setting.DefaultValue != null)
					{
						ret = setting.DefaultValue.ToString();
					}
					else
					{
						//if no default
						ret = "";
					}
				}
			}
			else
			{
				XmlNode settingNode = SettingsXML.SelectSingleNode("Settings/" + Environment.MachineName + "/" + setting.Name);

				if (settingNode != null)
				{
					//return the value
					ret = settingNode.InnerText;
				}
				else
				{
					//crap, its not there
					//so return the default for the setting
					if (setting.DefaultValue != null)
					{
						ret = setting.DefaultValue.ToString();
					}
					else
					{
						//if no default
						ret = "";
					}
				}
			}
		}
		catch (Exception)
		{
			//probably we haven't yet saved the setting so it doesn't exist; just ignore and return the default value
			if (setting.DefaultValue != null)
				ret = setting.DefaultValue.ToString();
			else
				ret = "";
		}
		return ret;
	}

	// Saves configuration
	private void SetValue(SettingsPropertyValue propVal)
	{
		XmlElement settingNode = null;
		XmlElement machineNode = null;

		try
		{
			if (IsRoaming(propVal.Property))
			{
				settingNode = (XmlElement)SettingsXML.SelectSingleNode("Settings/" + propVal.Name);
			}
			else
			{
				settingNode = (XmlElement)SettingsXML.SelectSingleNode("Settings/" + Environment.MachineName + "/" + propVal.Name);
			}
		}
		catch (Exception)
		{
			settingNode = null;
		}

		//check to see if the node exists, if so then set its new value
		if (settingNode != null)
		{
			settingNode.InnerText = propVal.SerializedValue.ToString();
		}
		else
		{
			if (IsRoaming(propVal.Property))
			{
				//store the value as an element of the Settings Node
				settingNode = SettingsXML.CreateElement(propVal.Name);
				settingNode.InnerText = propVal.SerializedValue.ToString();

				XmlNode settingsNode = SettingsXML.SelectSingleNode(SETTINGSROOT);

				if (settingsNode != null)
				{
					settingsNode.AppendChild(settingNode);
				}
			}
			else
			{
				//store the value in the user's machine
				try
				{
					machineNode = (XmlElement)SettingsXML.SelectSingleNode("Settings/" + Environment.MachineName);
				}
				catch (Exception)
				{
					machineNode = SettingsXML.CreateElement(Environment.MachineName);
					SettingsXML.SelectSingleNode(SETTINGSROOT).AppendChild(machineNode);
				}

				if (machineNode == null)
				{
					machineNode = SettingsXML.CreateElement(Environment.MachineName);
					SettingsXML.SelectSingleNode(SETTINGSROOT).AppendChild(machineNode);
				}

				settingNode = SettingsXML.CreateElement(propVal.Name);
				settingNode.InnerText = propVal.SerializedValue.ToString();

				machineNode.AppendChild(settingNode);
			}
		}

	}

	private bool IsRoaming(SettingsProperty prop)
	{
		// Determine if the setting is marked as Roaming

		foreach (DictionaryEntry de in (Hashtable)prop.Attributes)
		{
			Attribute att = (Attribute)de.Value;
			if (att is SettingsManageabilityAttribute)
			{
				return true;
			}
		}
		return false;
	}
}
