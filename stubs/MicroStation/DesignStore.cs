// Stand-in for the CAD host's design file: the plain XML file that stubs/README.md documents,
// held in memory while an add-in runs and written back by Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace HostStandIn
{
    public static class DesignStore
    {
        public static XDocument Document;
        public static string FileName;

        public static XElement Root
        {
            get { return Document.Root; }
        }

        /// <summary>
        /// Opens the design file; loaded add-ins hear of the new file before and after.
        /// </summary>
        public static void Open(string fileName)
        {
            AddInHost.RaiseNewDesignFile(Bentley.MicroStation.AddIn.NewDesignFileEventArgs.When.Before);
            FileName = Path.GetFullPath(fileName);
            Document = XDocument.Load(FileName);
            AddInHost.RaiseNewDesignFile(Bentley.MicroStation.AddIn.NewDesignFileEventArgs.When.After);
        }

        public static void Save()
        {
            Document.Save(FileName);
        }

        public static IEnumerable<XElement> Models
        {
            get { return Root.Elements("Model"); }
        }

        /// <summary>
        /// The model marked active="true", or the first model.
        /// </summary>
        public static XElement ActiveModel
        {
            get { return Models.FirstOrDefault(m => (string)m.Attribute("active") == "true") ?? Models.FirstOrDefault(); }
            set
            {
                foreach (XElement model in Models)
                {
                    model.SetAttributeValue("active", model == value ? "true" : null);
                }
            }
        }

        public static XElement FindModel(string name)
        {
            return Models.FirstOrDefault(m => (string)m.Attribute("name") == name);
        }

        /// <summary>
        /// Every element of the file, sub-elements of complex ones included.
        /// </summary>
        public static IEnumerable<XElement> AllElements
        {
            get { return Root.Descendants("Element"); }
        }

        public static XElement FindElement(long id)
        {
            return AllElements.FirstOrDefault(e => (long?)e.Attribute("id") == id);
        }

        public static long NextElementId()
        {
            return AllElements.Select(e => (long?)e.Attribute("id") ?? 0).DefaultIfEmpty(0).Max() + 1;
        }

        public static double ToDouble(string text)
        {
            return string.IsNullOrEmpty(text) ? 0 : double.Parse(text, CultureInfo.InvariantCulture);
        }

        public static string FromDouble(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
