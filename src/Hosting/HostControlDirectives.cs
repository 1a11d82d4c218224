namespace NewRelic.ServerMonitor.Core.Hosting
{
    /// <summary>
    /// Three host commands, Start, Stop and Restart; Start is the zero default.
    /// </summary>
    public enum HostControlDirectives
    {
        Start,
        Stop,
        Restart
    }
}
