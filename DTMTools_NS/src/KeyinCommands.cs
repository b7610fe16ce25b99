using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using BentleyWork = Bentley.InRoads.Sdk;
using Bentley.InRoads.Sdk.Dtm;
using MSUtilities = Bentley.MicroStation.InteropServices.Utilities;

namespace DTMTools_NS
{
     internal class KeyinCommands
    {
         private const int SUCCESS = 0;

         /// <summary>
         /// Updates the descriptions of the features in the active surface from the XIN feature styles
         /// </summary>
         /// <param name="unparsed"></param>
         public static void Start(string unparsed)
         {
             //Get InRoads current drawing
             BentleyWork.Dtm.Surface cSurface = BentleyWork.SdkManager.Surfaces.Active;

             // Nothing is read or prompted for when no surface is active, so the user is not asked
             // for a file that would go unused.
             if (cSurface == null)
             {
                 MessageBox.Show("No active InRoads surface to update",
                                 DTMAddIn.AppName,
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);
                 return;
             }

             // Make sure PWWrapper can be used
             try
             {
                 // The search path must be extended before the first ProjectWise wrapper call
                 // inside GetXinFileName, or its native libraries may fail to load.
                 FixPath();
             }
             catch (Exception ex)
             {
                 MessageBox.Show("Error setting PW Path: " + ex.Message,
                                 DTMAddIn.AppName,
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);
                 return;
             }

             // Get the XIN file to use
             string XinFileName = "";
             try
             {
                XinFileName = GetXinFileName();
             }
             catch (Exception ex)
             {
                 MessageBox.Show("Error getting XIN File: " + ex.Message,
                                 DTMAddIn.AppName,
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);
                 return;
             }

             // Read in the XIN file
             Dictionary<String, String> FetureStyles = new Dictionary<string,string>();

             try
             {
                 // A missing or cancelled file leaves the dictionary empty, which the count check
                 // below reports as no styles found.
                 if (File.Exists(XinFileName))
                 {
                    FetureStyles = LoadFeatureStyles(XinFileName);
                 }

                if (FetureStyles.Count == 0)
                {
                    MessageBox.Show("No Feature Styles found in XIN file",
                                    DTMAddIn.AppName,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error);
                    return;
                }
             }
             catch (Exception ex)
             {
                 MessageBox.Show("Error loading Features from the XIN File: " + ex.Message,
                                 DTMAddIn.AppName,
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);
                 return;
             }

             // Get the Features
             var features = cSurface.GetFeatures();

             // Loop through the features and get a count
             int FeatureCount = 0;

             // The collection is walked only to count it for the prompt; it is fetched again below
             // for the update pass.
             foreach (var f in features)
             {
                 FeatureCount += 1;
             }

             // Give the user an option to confirm
             var result = MessageBox.Show("Update " + FeatureCount.ToString() + 
                                          " Features in the surface \"" + cSurface.Name + "\"?",
                                          DTMAddIn.AppName,
                                          MessageBoxButtons.YesNo,
                                          MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                int NumUpdated = 0;
                var fc = cSurface.GetFeatures(); 

                foreach (Feature f in fc)
                {
                    // The first style of a feature that has a non-empty description wins; later
                    // styles are not consulted, and each feature is counted at most once.
                    foreach (var s in f.Styles)
                    {
                        if (FetureStyles.ContainsKey(s.ToString()))
                        {
                            string Description = FetureStyles[s.ToString()];
                            
                            // Styles with no Description attribute are stored with an empty
                            // string, so they never blank out an existing feature description.
                            if (!string.IsNullOrEmpty(Description))
                            {
                                 // Set the description to the new value
                                 f.Description = Description;
                                 NumUpdated++;
                                 break;
                            }
                        }
                    }
                }

                MessageBox.Show(NumUpdated.ToString() + " Features updated with descriptions",
                                DTMAddIn.AppName,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);

            }
         }
		 
		 /// <summary>
		 /// Gets the XIN file to use
		 /// It first looks for a default, then uses projectwise and finally ask the user to locate them
		 /// </summary>
		 /// <returns></returns>
		 private static string GetXinFileName()
		 {
		 	string xinFileName = "";

            // Load defaults
            System.Configuration.Configuration configExe = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // See if we have a default value
            if (configExe.AppSettings.Settings["Default_XIN_File"] != null)
            {
                 xinFileName = configExe.AppSettings.Settings["Default_XIN_File"].Value;
            }

            // See if the file exists, if not get it from ProjectWise
            if (!File.Exists(xinFileName))
            {
                 // ProjectWise is tried only when the configured path is not a local file and the
                 // client initialises with a live connection.
                 if (PWWrapper.aaApi_Initialize(0) && !PWWrapper.aaApi_IsConnectionLost())
                 {
                     int lProjectId = 0;
                     int lDocumentId = 0;

                     // Only ProjectWise-style paths can be resolved to a project and document
                     // without asking the user.
                     if (xinFileName.StartsWith(@"pw:\\"))
                     {
                          // Pare the File path into the project, folder path and file name
							
                          // 'Documents' is static in ACTIVE PW file paths, but NOT FAKE PW paths
                          // Add this code since multiple PW sites may have differently named cabinets
						  
                          string pwFilePath = xinFileName.Substring(xinFileName.IndexOf("Documents") + 9);
						  
                          // Strip off the file name
                          pwFilePath = Path.GetDirectoryName(pwFilePath);
						  
                         // Get the PW project ID from the path
                          lProjectId = PWWrapper.GetProjectNoFromPathNoCase(pwFilePath);
						 
			 			 // Select libray PW document
			 			 if (lProjectId > 0)
                         {
                             if (PWWrapper.aaApi_SelectDocumentsByNameProp(lProjectId, Path.GetFileName(xinFileName), null, null, null) > 0)
							 {
                                 // Reads the document number from the first row of the selection
                                 // just made.
                                 lDocumentId = PWWrapper.aaApi_GetDocumentNumericProperty(PWWrapper.DocumentProperty.PW_DPN_DOCNO, 0);
							 }
                         }
                     }


                     // Any failure to resolve the configured path falls back to the document
                     // picker; both ids stay zero if the user cancels it.
                     if (lProjectId == 0 || lDocumentId == 0)
                     {
                          // Choose project and document from DMS dialog
                          PWWrapper.aaApi_SelectDocumentDlg(IntPtr.Zero, "Select XIN file to use for DTM Update", 0, ref lProjectId, ref lDocumentId);
                     }

                     // Fetch document
                     if (lProjectId > 0 && lDocumentId > 0)
                     {
                          // The document is copied out read-only, and the local copy's path is
                          // written back into xinFileName.
                          PWWrapper.CopyOutDocument(lProjectId,
                                                    lDocumentId,
                                                    true,
                                                    PWWrapper.FetchDocumentFlags.PW_FETCH_READONLY,
                                                    ref xinFileName);
                     }
                 }
            }

            // Finally, if all else fails, ask the user where the file is
            if (!File.Exists(xinFileName))
            {
                OpenFileDialog openFile = new OpenFileDialog();
                openFile.Multiselect = false;
                openFile.Title = "Identify XIN File";
                openFile.Filter = "InRoads Feature Files (*.xin)|*.xin|All Files (*.*)|*.*";
				
				// Start in the whatever directory the current design file is in
                openFile.InitialDirectory = MSUtilities.ComApp.ActiveDesignFile.Path;
				
				// Prompt the user to specify a XIN file
                DialogResult dialogResult = openFile.ShowDialog(); 

                if (dialogResult == DialogResult.OK)
                {
                    // On cancel the name from the earlier steps is kept, so the caller may get a
                    // path that does not exist.
                    xinFileName = openFile.FileName;
                }
            }
			
			return xinFileName;
		 }

         private static void Process()
         {
            
         }

         static bool AddedToPath = false;

         /// <summary>
         /// Fix the paths of the PWWrapper to make sure it can do its job
         /// </summary>
         private static void FixPath()
         {

             // The flag ensures the folder is prepended only once per session, so repeated runs do
             // not keep growing PATH.
             if (!AddedToPath)
             {
                 // Assume we are using the 32 bit wrapper

                string pwPath = PWWrapper.GetProjectWisePath();
                string originalPath = System.Environment.GetEnvironmentVariable("PATH");

                string DGNPLATFORM_DIR = Path.Combine(pwPath, @"bin\DgnPlatform");

                string DgnPlatformDllPath = BPSUtilities.GetSetting("DgnPlatformDllPath");
                // A non-empty DgnPlatformDllPath setting replaces the folder derived from the
                // ProjectWise install path.
                if (!string.IsNullOrEmpty(DgnPlatformDllPath)) DGNPLATFORM_DIR = DgnPlatformDllPath;

                // we need to add DgnPlatform to our path for the PWWrapper to work properly

                System.Environment.SetEnvironmentVariable("PATH",
                    String.Format("{0};{1}", DGNPLATFORM_DIR, originalPath),
                    EnvironmentVariableTarget.Process);

                AddedToPath = true;
             }
         }

         
         /// <summary>
         /// Loads the Features from a XIN file and places the description into it.
         /// </summary>
         /// <param name="XinFileName"></param>
         /// <returns></returns>
         private static Dictionary<string, string> LoadFeatureStyles(string XinFileName)
         {
             // Feature style names and their descriptions
             Dictionary<string, string> LoadedDescriptions = new Dictionary<string, string>();

             System.Xml.XmlReaderSettings rSettings = new System.Xml.XmlReaderSettings();
             // Fragment conformance lets the reader accept content that is not a single
             // well-formed document.
             rSettings.ConformanceLevel = System.Xml.ConformanceLevel.Fragment;
             rSettings.IgnoreWhitespace = true;
             rSettings.IgnoreComments = true;

             System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();

             try
             {
                 using (System.Xml.XmlReader rdr = System.Xml.XmlReader.Create(XinFileName, rSettings))
                 {
                     // When the element is absent the reader ends at end of file, ReadNode returns
                     // null, and the format error below is raised.
                     rdr.ReadToFollowing("FeatureStyleCollection");

                     System.Xml.XmlNode node = xmlDoc.ReadNode(rdr);

                     if (node == null)
                     {
                         throw new FormatException("Invalid XIN File Format");
                     }

                     foreach (System.Xml.XmlNode childNode in node.ChildNodes)
                     {
                         if (childNode.Name == "FeatureStyle")
                         {
                             System.Xml.XmlAttribute styleNameAttribute = childNode.Attributes["ItemName"];

                             if (styleNameAttribute != null)
                             {
                                 string Description = "";

                                 System.Xml.XmlAttribute styleDescriptionAttribute = childNode.Attributes["Description"];

                                 if (styleDescriptionAttribute != null)
                                 {
                                     Description = styleDescriptionAttribute.Value;
                                 }

                                 // Add throws on a repeated style name; the catch below then
                                 // discards every style loaded so far.
                                 LoadedDescriptions.Add(styleNameAttribute.Value, Description);
                             }
                         }
                     }
                 }
             }
             catch (Exception ex)
             {
                 // All read and format errors are shown here and turned into an empty result, so
                 // the caller's own catch is not reached for them.
                 MessageBox.Show("Error loading feature styles: " + ex.Message,
                                 DTMAddIn.AppName,
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Error);

                 return new Dictionary<string, string>();
             }

             return LoadedDescriptions;
         }
     } 
}
