namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// A reply from a content target, read as text.
    /// </summary>
    public interface IResponseContent
    {
        string AsString();
    }
}
