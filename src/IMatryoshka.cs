namespace NewRelic.ServerMonitor.Core
{
    /// <summary>
    /// GetInner returns the same contract, so layers can be unwrapped one after another.
    /// </summary>
    public interface IMatryoshka
    {
        // Matryoshka dolls are wooden dolls you can open up and get another inside and open up and on and on :-)
        IMatryoshka GetInner();
    }
}
