using System.Configuration;
using System.Reflection;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace DUService.Tests
{
    internal static class MonoConfig
    {
        /// <summary>
        /// Mono: il primo client SOAP (o HttpUtility) mette il sistema di configurazione di System.Web, che in un
        /// dominio senza entry assembly, come quello dei test, non legge gli appSettings. Prima di ogni test lo si fa
        /// scattare una volta e si rimette il precedente.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepAppSettings()
        {
            FieldInfo configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            object system = configSystem.GetValue(null);
            new DUS.Core.ProxyWS.DusService().Dispose();
            configSystem.SetValue(null, system);
        }
    }
}
