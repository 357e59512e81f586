using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace DUService.Tests
{
    /// <summary>
    /// Il timer di ServiceCore senza attese: un controllo diventa scaduto e il corpo del timer gira subito.
    /// </summary>
    internal static class ServiceTimer
    {
        internal static void Tick(ServiceCore core, string lastCheckField, TimeSpan ago)
        {
            LastCheck(core, lastCheckField, ago);
            Call(core, "timerCheckDownloads_Elapsed", null, null);
        }

        internal static void LastCheck(ServiceCore core, string lastCheckField, TimeSpan ago)
        {
            Field(lastCheckField).SetValue(core, DateTime.Now - ago);
        }

        internal static object Call(ServiceCore core, string method, params object[] args)
        {
            return typeof(ServiceCore).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(core, args);
        }

        private static FieldInfo Field(string name)
        {
            return typeof(ServiceCore).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }
    }

    /// <summary>
    /// Un'impostazione di appSettings per la durata di un test: scritta nel .config dei test (il file è sostituito
    /// con un rename), poi riletto da un nuovo sistema di configurazione (sotto Mono RefreshSection non lo rilegge).
    /// </summary>
    internal sealed class AppSetting : IDisposable
    {
        private readonly string key;
        private readonly string previous;

        internal AppSetting(string key, string value)
        {
            this.key = key;
            previous = Set(key, value);
        }

        public void Dispose()
        {
            Set(key, previous);
        }

        private static string Set(string key, string value)
        {
            string file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            XDocument config = XDocument.Load(file);
            XElement settings = config.Root.Element("appSettings");
            XElement add = settings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
            string previous = (string)add?.Attribute("value");
            add?.Remove();
            if (value != null)
            {
                settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }
            config.Save(file + ".tmp");
            File.Replace(file + ".tmp", file, null);
            FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            configSystem.SetValue(null, Activator.CreateInstance(configSystem.GetValue(null).GetType(), true));
            return previous;
        }
    }
}
