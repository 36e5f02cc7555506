using System;
using System.Xml;
using System.IO;


namespace SelsaVel
{
	/// <summary>
	/// Summary description for clsConfig.
	/// </summary>
	public class clsConfig
	{
		/// <summary>
		/// Every loaded file must carry this value in the root's ApplicationID attribute, and
		/// CreateFile writes it there. Changing it makes existing files fail the check with error
		/// 3.
		/// </summary>
		private const string mApplicationID = "FENRANOR_LUEFTERSTEUERUNG";
		private XmlDocument xDoc = new XmlDocument();
		private string mFilename = "";
		private string mDefaultSection = "";
		private string mTempPath = "";

		/// <summary>
		/// Creates the file when it is missing, otherwise loads and validates it. After a failed
		/// check only a message box is shown, and the object stays usable with whatever document
		/// was loaded.
		/// </summary>
		public clsConfig(string pFilename, string pDefaultSection, string pTempPath)
		{
			try
			{
				mFilename = pFilename;
				mDefaultSection = pDefaultSection;
				mTempPath = pTempPath;

				// check if file exists
				if (!File.Exists(pFilename))
				{
					// create new file, if not existing
					CreateFile();
				}
				else
				{
					// load file and check header
					xDoc.Load(pFilename);

					#region Check XMLHeader and ApplicationID
					// The root element must be named exactly AppSettings. Without it SetSetting
					// writes nothing.
					XmlNode lNode = xDoc.SelectSingleNode("AppSettings");

					// appsettings found?
					if (lNode == null)
					{
						ShowError(1);
						return;
					}
					
					// app id correct?
					XmlAttribute lAtt = lNode.Attributes["ApplicationID"];
					if (lAtt == null)
					{
						ShowError(2);
						return;
					}
					if (lAtt.Value != mApplicationID)
					{
						ShowError(3);
						return;
					}
					#endregion
				}
				
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.Message);

			}
		}
		
		/// <summary>
		/// Get Config-Setting for Section <Appsettings>
		/// </summary>
		public string GetSetting(string pTopic, string pItem)
		{
			return GetSetting(mDefaultSection, pTopic, pItem);
		}

		/// <summary>
		/// Sets setting in actual <AppSettings> section Subitem
		/// </summary>
		/// <param name="pTopic">Topic entry</param>
		/// <param name="pItem">Item Entry</param>
		/// <param name="pValue">Value to set</param>
		public void SetSetting(string pTopic, string pItem, string pValue)
		{
			SetSetting(mDefaultSection, pTopic, pItem, pValue);
		}

		/// <summary>
		/// Looks for and returns a certain configuration setting <AppSettings>
		/// Returns null if setting not available 
		/// </summary>
		/// <param name="pTopic">Name of parent (topic) node</param>
		/// <param name="pItem">name of node to get value from</param>
		public string GetSetting(string pSection, string pTopic, string pItem)
		{
			try
			{
				// Names are uppercased so that reads, writes and deletes all address the same
				// node. For example, the default section "Service" is stored as SERVICE. The names
				// are pasted into an XPath, so each one must be a valid element name.
				pSection = pSection.ToUpper();
				pTopic = pTopic.ToUpper();;
				pItem = pItem.ToUpper();;

				XmlNode lNode = xDoc.SelectSingleNode("AppSettings/" + pSection + "/" + pTopic + "/" + pItem);
				if (lNode == null)
					return null;
				else
					return lNode.InnerText;
			}
			catch (Exception)
			{
                // A malformed path or any other exception gives null, the same result as a missing
                // setting. Callers cannot tell the two apart.
                return null;
			}
		}
		
		/// <summary>
		/// Sets setting in <AppSettings>
		/// </summary>
		/// <param name="pSection">Section in Xml file</param>
		/// <param name="pTopic">Topic entry</param>
		/// <param name="pItem">Item Entry</param>
		/// <param name="pValue">Value to set</param>
		public void SetSetting(string pSection, string pTopic, string pItem, string pValue)
		{
			pSection = pSection.ToUpper();
			pTopic = pTopic.ToUpper();;
			pItem = pItem.ToUpper();;

			// Both the update path and the create path save the whole file on every call.
			XmlNode lNode = xDoc.SelectSingleNode("AppSettings/" + pSection + "/" + pTopic + "/" + pItem);
			if (lNode != null)
			{	// value found update it
				lNode.InnerText = pValue;
				xDoc.Save(mFilename);
			}
			else
			{
				// setting not found, create it with value
				XmlNode StartNode;
				// Missing section, topic and item nodes are created in turn, so any level that is
				// absent gets added.
				StartNode = xDoc.SelectSingleNode("AppSettings");
				if (StartNode == null)
				{
					ShowError(1);
					return;
				}

				// look for section node
				lNode = StartNode.SelectSingleNode(pSection);	
				if (lNode ==null)
				{
					XmlElement SectionNode = xDoc.CreateElement(pSection);
					StartNode = StartNode.AppendChild(SectionNode);
				}
				else
				{
					StartNode = lNode;
				}

				// look for topic node
				lNode = StartNode.SelectSingleNode(pTopic);	
				if (lNode ==null)
				{
					XmlElement TopicNode = xDoc.CreateElement(pTopic);
					StartNode = StartNode.AppendChild(TopicNode);
				}
				else
				{
					StartNode = lNode;
				}

				// look for item
				lNode = StartNode.SelectSingleNode(pItem);	
				if (lNode ==null)
				{
					XmlElement ItemNode = xDoc.CreateElement(pItem);
					StartNode = StartNode.AppendChild(ItemNode);
				}
				else
				{
					StartNode = lNode;
				}

				StartNode.InnerText = pValue;
				xDoc.Save(mFilename);
			}
		}

		/// <summary>
		/// deletes setting in actual <AppSettings> section Subitem
		/// </summary>
		/// <param name="pTopic">Topic entry</param>
		/// <param name="pItem">Item Entry</param>
		public void DeleteSetting(string pTopic, string pItem)
		{
			DeleteSetting(mDefaultSection, pTopic, pItem);
		}

		/// <summary>
		/// Deletes certain setting, if existing.
		/// </summary>
		public void DeleteSetting(string pSection, string pTopic, string pItem)
		{
			pSection = pSection.ToUpper();
			pTopic = pTopic.ToUpper();;
			pItem = pItem.ToUpper();;

			XmlNode lNode = xDoc.SelectSingleNode("AppSettings/" + pSection + "/" + pTopic + "/" + pItem);
			if (lNode != null)
			{
				lNode.ParentNode.RemoveChild(lNode);	
				xDoc.Save(mFilename);
			}
		}

		public string Filename
		{
			get { return this.mFilename;}
		}

		public string TempPath
		{
			get {return this.mTempPath;}
		}

		public string DefaultSection
		{
			get {return this.mDefaultSection;}
		}
		
		private void ShowError(int errorID)
		{
			System.Windows.Forms.MessageBox.Show("Error accessing Config-File\nID:" + errorID);
		}

		private void CreateFile()
		{
			try
			{
				XmlDeclaration xmldecl;
				// The declaration carries no encoding or standalone attributes.
				xmldecl = xDoc.CreateXmlDeclaration("1.0", null, null);
				xDoc.AppendChild(xmldecl);

				XmlElement root = xDoc.CreateElement("AppSettings");
				root.SetAttribute("ApplicationID", mApplicationID);
				// The Version attribute is written here but never checked on load.
				root.SetAttribute("Version", "3.0");
				xDoc.AppendChild(root);
				xDoc.Save(mFilename);

			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.Message);
			}
		}
	}
}
