/*
 * Two collection contracts: a sample set is an enumerable of samples, and ISampleSets is an
 * enumerable of sets; both have Add and Count.
 */
using System.Collections.Generic;

namespace NewRelic.ServerMonitor.Core.Sampling
{
    public interface ISampleSets : IEnumerable<ISampleSet>
    {
        void Add(ISampleSet item);
        int Count { get; }

        // rest of IEnumberable<>
    }

    public interface ISampleSet : IEnumerable<ISample>
    {
        new void Add(ISample item);
        int Count { get; }

        // rest of IEnumberable<>
    }

}
