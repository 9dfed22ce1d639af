using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Autodesk.Revit.DB.Collaborate
{
    /// <summary>
    /// Utilities for communication with External Service API
    /// </summary>
    public class UPIUtilitySCH
    {
        /// <summary>
        ///  Parses an xml file,  upiconfig.xml for product and release version 
        /// </summary>
        /// <returns>VersionConfig object with product and release information</returns>
        public static VersionConfig GetUPIConfig()
        {
            // These defaults are returned unchanged for any field the file does not supply, and
            // also when reading or parsing fails.
            string product = "REVIT";
            string release = "";
            string master = "";
            string build = "";
            try
            {
                string baseFilePath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string upiConfigPath = Path.Combine(baseFilePath, "UPI", "upiconfig.xml");
                CollaborateUtils.JournalCollaborationStatus("GetUPIConfig", "UpiConfig: " + upiConfigPath);
                string upiConfigText = File.ReadAllText(upiConfigPath);
                
                XDocument xdoc = XDocument.Parse(upiConfigText);
                IEnumerable<XElement> upiElements = xdoc.Descendants("upi_element");

                // Parse once, iterate submodules later to get the version, use respective versions of the module
                foreach (XElement upiElement in upiElements)
                {
                    IEnumerable<XElement> children = upiElement.Elements();
                    foreach (XElement e in children)
                    {
                        // Children without a value attribute are skipped, since each value acts as
                        // a label for the sibling that follows it.
                        if (e.Attributes("value").Count() == 0)
                        {
                            continue;
                        }

                        string value = e.Attribute("value").Value;
                        switch (value)
                        {
                            case "productline":
                                product = GetNextAttributeString(e);
                                break;
                            case "release":
                                release = GetNextAttributeString(e);
                                break;
                            case "master":
                                master = GetNextAttributeString(e);
                                break;
                            case "build":
                                // Assumes the sibling after the build label is an element; a text
                                // node or a missing sibling throws here and is caught below.
                                // Only element descendants are read; text and comments are
                                // passed over.
                                var descendants = ((XElement)e.NextNode).Descendants();
                                foreach (XElement descendant in descendants)
                                {
                                    // A descendant without a name attribute is passed over.
                                    if ((string)descendant.Attribute("name") == "FileAttributeReader")
                                    {
                                        string upiFileRelativePath = descendant.Attribute("path").Value;
                                        string upiFullPath = baseFilePath + "\\UPI\\" + upiFileRelativePath;
                                        if (!File.Exists(upiFullPath))
                                        {
                                            CollaborateUtils.JournalCollaborationStatus("GetUPIConfig", "UpiConfig: " + upiFullPath + " not found, trying parent directory");
                                            // Drops the first three characters of the relative
                                            // path, which is meant to strip a leading
                                            // parent-directory step so the file is looked for
                                            // under the base folder.
                                            upiFullPath = Path.Combine(baseFilePath, upiFileRelativePath.Remove(0, 3));
                                        }
                                        // FileVersion can be null when the file carries no version
                                        // resource.
                                        build = FileVersionInfo.GetVersionInfo(upiFullPath).FileVersion;
                                    }
                                }

                                break;
                            default:
                                break;
                        }
                    }
                }

            }
            catch (Exception exc)
            {
                // Any failure is only journaled; whatever fields were read before the error are
                // kept.
                CollaborateUtils.JournalCollaborationStatus("GetUPIConfig", "UpiConfig: " + exc.Message);
            }

            return new VersionConfig { Product = product, Release = release, Master = master, Build = build };

        }

        private static string GetNextAttributeString(XElement element)
        {
            // Returns an empty string when there is no following sibling or it has no value
            // attribute; a non-element sibling makes the cast throw.
            if ((element.NextNode != null) && ((XElement)element.NextNode).Attribute("value") != null)
            {
                return ((XElement)element.NextNode).Attribute("value").Value;
            }

            return "";
        }
    }

    /// <summary>
    /// Class for UPIUtilitySCH return object
    /// </summary>
    public class VersionConfig
    {
        /// <summary>
        /// The product getter/setter
        /// </summary>
        public string Product { get; set; }

        /// <summary>
        /// The release getter/setter
        /// </summary>
        public string Release { get; set; }

        /// <summary>
        /// The master getter/setter
        /// </summary>
        public string Master { get; set; }

        /// <summary>
        /// The build getter/setter
        /// </summary>
        public string Build { get; set; }

    }
    
}
