using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using LANDETRO.Directory.Base;
using ML.Svc;

namespace LANDETRO.Directory.Service
{
    /// <summary>
    /// Hosts the service's plug-ins: creates the ones the Plugins setting names, initializes them
    /// with this host, starts them, and stops them in reverse order.
    /// </summary>
    public class PluginHost : IServiceHost
    {
        private const string Category = "LANDETRODirectoryService";
        private readonly List<IServicePlugin> plugins = new List<IServicePlugin>();

        /// <summary>
        /// True when every plug-in initialized and started.
        /// </summary>
        public bool Start()
        {
            bool started = true;
            foreach (string typeName in (ConfigurationManager.AppSettings["Plugins"] ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                IServicePlugin plugin = (IServicePlugin)Activator.CreateInstance(Type.GetType(typeName.Trim(), true));
                plugins.Add(plugin);
                if (plugin.Init(this) && plugin.Start())
                {
                    Diagnostic.Debug("Start: plug-in [{0}] started", Category, plugin.GetPluginName());
                }
                else
                {
                    Diagnostic.DebugError("Start: plug-in [{0}] failed to start", Category, plugin.GetPluginName());
                    started = false;
                }
            }
            return started;
        }

        public void Stop()
        {
            foreach (IServicePlugin plugin in Enumerable.Reverse(plugins))
                plugin.Stop();
            plugins.Clear();
        }
    }
}
