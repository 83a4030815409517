namespace ML.Svc
{
    /// <summary>
    /// The host that loads the service plug-ins.
    /// </summary>
    public interface IServiceHost
    {
    }

    /// <summary>
    /// A plug-in of the service host: created, initialized with the host, started, and stopped
    /// when the host stops.
    /// </summary>
    public interface IServicePlugin
    {
        string GetPluginName();
        bool Init(IServiceHost host);
        bool Start();
        void Stop();
    }
}
