// Stand-in for the CAD host's add-in loader and key-in dispatcher, shared by the host program and
// the tests: it creates the add-in, calls Run, reads the add-in's command table and runs key-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Bentley.Interop.MicroStationDGN;
using Bentley.MicroStation;

namespace HostStandIn
{
    public static class AddInHost
    {
        public static readonly List<AddIn> AddIns = new List<AddIn>();
        private static readonly List<KeyValuePair<string[], MethodInfo>> s_keyins = new List<KeyValuePair<string[], MethodInfo>>();

        /// <summary>
        /// Creates the class marked with AddInAttribute, calls its Run and registers the key-ins of
        /// the command table that KeyinTree names.
        /// </summary>
        public static AddIn Load(Assembly assembly)
        {
            Type addInType = assembly.GetTypes().First(t => t.GetCustomAttribute<AddInAttribute>() != null);
            AddInAttribute attribute = addInType.GetCustomAttribute<AddInAttribute>();
            AddIn addIn = (AddIn)Activator.CreateInstance(addInType, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { IntPtr.Zero }, null);
            AddIns.Add(addIn);
            // Run gets an empty command line here, whereas the host passes it the rest of the
            // key-in that loaded the add-in.
            addIn.HostRun(new string[0]);

            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(attribute.KeyinTree, StringComparison.OrdinalIgnoreCase));
            if (resourceName != null)
            {
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    foreach (XElement handler in XDocument.Load(stream).Descendants().Where(e => e.Name.LocalName == "KeyinHandler"))
                    {
                        string function = (string)handler.Attribute("Function");
                        int dot = function.LastIndexOf('.');
                        MethodInfo method = assembly.GetType(function.Substring(0, dot), true).GetMethod(function.Substring(dot + 1), BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        string[] words = ((string)handler.Attribute("Keyin")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        s_keyins.Add(new KeyValuePair<string[], MethodInfo>(words, method));
                    }
                }
            }
            return addIn;
        }

        public static AddIn Load(string addInPath)
        {
            return Load(Assembly.LoadFrom(Path.GetFullPath(addInPath)));
        }

        /// <summary>
        /// Runs one key-in: an add-in's own, or one of the host's (reset, identify, model active,
        /// textstyle active).
        /// </summary>
        public static void Keyin(string text)
        {
            string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            foreach (KeyValuePair<string[], MethodInfo> keyin in s_keyins.OrderByDescending(k => k.Key.Length))
            {
                if (keyin.Key.Length <= words.Length && keyin.Key.Select((w, i) => string.Equals(w, words[i], StringComparison.OrdinalIgnoreCase)).All(b => b))
                {
                    string unparsed = string.Join(" ", words.Skip(keyin.Key.Length));
                    try
                    {
                        keyin.Value.Invoke(null, new object[] { unparsed });
                    }
                    catch (TargetInvocationException ex)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    }
                    return;
                }
            }
            Application app = Bentley.MicroStation.InteropServices.Utilities.ComApp;
            string first = words[0].ToLowerInvariant();
            if (first == "reset")
            {
                app.CommandState.Reset();
            }
            else if (first == "identify" && words.Length > 1)
            {
                // This is not a host key-in. It picks the element by its id and stands in for the
                // user locating it with a data point.
                app.CommandState.Identify(long.Parse(words[1]));
            }
            else if (first == "model" && words.Length > 2 && words[1].ToLowerInvariant() == "active")
            {
                app.ActiveDesignFile.Models[string.Join(" ", words.Skip(2))].Activate();
            }
            else if (first == "textstyle" && words.Length > 1)
            {
                string rest = string.Join(" ", words.Skip(1));
                if (rest.ToLowerInvariant() == "active none")
                {
                    app.ActiveSettings.SetTextStyleName("");
                }
                else if (rest.StartsWith("active=", StringComparison.OrdinalIgnoreCase))
                {
                    app.ActiveSettings.SetTextStyleName(rest.Substring("active=".Length));
                }
            }
            else
            {
                Console.WriteLine("Unknown key-in: " + text);
            }
        }

        internal static void RaiseModelActivated()
        {
            foreach (AddIn addIn in AddIns.ToArray())
            {
                addIn.RaiseModelActivated();
            }
        }

        internal static void RaiseNewDesignFile(AddIn.NewDesignFileEventArgs.When whenCode)
        {
            foreach (AddIn addIn in AddIns.ToArray())
            {
                addIn.RaiseNewDesignFile(whenCode);
            }
        }
    }
}
