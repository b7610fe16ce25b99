using System.Configuration;
using System.Reflection;

namespace DTMTools_NS
{
    internal static class BPSUtilities
    {
        /// <summary>
        /// The add-in's appSetting of that name, from the config file beside its DLL; empty when absent.
        /// </summary>
        public static string GetSetting(string name)
        {
            Configuration configExe = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            KeyValueConfigurationElement setting = configExe.AppSettings.Settings[name];
            return setting == null ? "" : setting.Value;
        }
    }
}
