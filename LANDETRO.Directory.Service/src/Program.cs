/*
 * Runs the directory service as a console process, with its working folder set to the program's
 * folder and Trace output sent to the console. It starts the plug-ins through PluginHost, waits
 * for SIGINT or SIGTERM, then stops them, exiting with 1 when a plug-in failed and 0 otherwise.
 */
using System;
using System.Diagnostics;
using Mono.Unix;
using Mono.Unix.Native;

namespace LANDETRO.Directory.Service
{
    class Program
    {
        static int Main(string[] args)
        {
            // Settings paths in the configuration are relative to the service's own folder.
            System.IO.Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            Trace.Listeners.Add(new ConsoleTraceListener());

            PluginHost host = new PluginHost();
            if (!host.Start())
            {
                // PluginHost.Start keeps going after a failure and keeps every plug-in it created,
                // so this stops the ones already running, in reverse order.
                host.Stop();
                Console.Error.WriteLine("LANDETRO Directory service: a plug-in failed to start.");
                return 1;
            }
            Console.WriteLine("LANDETRO Directory service started; Ctrl+C or SIGTERM stops it.");

            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

            host.Stop();
            Console.WriteLine("LANDETRO Directory service stopped.");
            return 0;
        }
    }
}
