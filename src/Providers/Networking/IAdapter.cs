namespace NewRelic.ServerMonitor.Core.Providers.Networking
{
    /// <summary>
    /// A network adapter with a numeric id, a name, a friendly name and a stats snapshot.
    /// </summary>
    public interface IAdapter
    {
        uint DeviceId { get; }
        string Name { get; }
        string FriendlyName { get; }

        AdapterStats GetStats();
    }
}
