// Stand-in for Windows' service control manager: System.ServiceProcess.ServiceController throws
// NotImplementedException under Mono. Each service's start type and status are kept as two small
// files, NAME.start and NAME.status, in $LANDETRO_SERVICES_DIR (else landetro-services in the
// temporary folder); tools/sc.exe writes the start type as "sc config NAME start= TYPE" does.
// A service never configured is stopped with start type "disabled", as NetTcpPortSharing is on a
// new Windows machine.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        public string ServiceName { get { return serviceName; } }

        public ServiceControllerStatus Status
        {
            get
            {
                ServiceControllerStatus status;
                return Enum.TryParse(Read("status"), out status) ? status : ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Starts the service; a disabled service cannot be started.
        /// </summary>
        public void Start()
        {
            string startType = Read("start") ?? "disabled";
            if (startType.Equals("disabled", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '.'. The service is disabled.", serviceName));
            Write("status", ServiceControllerStatus.Running.ToString());
        }

        public void Dispose()
        {
        }

        static string Folder
        {
            get { return Environment.GetEnvironmentVariable("LANDETRO_SERVICES_DIR") ?? Path.Combine(Path.GetTempPath(), "landetro-services"); }
        }

        string Read(string field)
        {
            string path = Path.Combine(Folder, serviceName + "." + field);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        void Write(string field, string value)
        {
            System.IO.Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, serviceName + "." + field), value);
        }
    }
}
