/*
 * Stand-in for the POS host program: fills PluginContext with the in-memory host, asks the licence
 * server stand-in for the plug-in's module licence and only then creates the plug-in.
 */
using System;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;

namespace Host
{
    public static class Program
    {
        public static int Main()
        {
            var host = new LocalHost();
            PluginContext.Operations = host;
            PluginContext.Notifications = host;
            PluginContext.Integration = host;
            PluginContext.Log = host;

            var pluginType = typeof(Resto.Front.Api.IxteTra.IxteTra);
            var moduleId = pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
            if (!LicenseServer.IsLicensed(moduleId))
            {
                Console.Error.WriteLine($"Licence for module {moduleId} refused: the plug-in is not started.");
                return 1;
            }

            using ((IFrontPlugin)Activator.CreateInstance(pluginType))
            {
                Console.WriteLine("Plug-in started; press Enter to stop.");
                Console.ReadLine();
            }

            return 0;
        }
    }

    /// <summary>
    /// Stand-in for the licence server: it always refuses.
    /// </summary>
    public static class LicenseServer
    {
        public static bool IsLicensed(int moduleId) => false;
    }
}
