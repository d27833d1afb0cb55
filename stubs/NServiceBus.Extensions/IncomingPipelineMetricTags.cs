// Stand-in for the NServiceBus 8+ IncomingPipelineMetricTags that the served NServiceBus 7.0.1 lacks: written from this program's calls.
using System.Collections;
using System.Collections.Concurrent;

namespace NServiceBus
{
    /// <summary>
    /// The metric tags gathered while one incoming message goes through the pipeline (kept in the
    /// message's context bag); a tag added again under the same key replaces the earlier value.
    /// 7.0.1 puts no instance into the bag by itself: the endpoint's own pipeline step that opens
    /// the message must Set one before anything Gets it.
    /// </summary>
    public sealed class IncomingPipelineMetricTags : IEnumerable<KeyValuePair<string, string>>
    {
        readonly ConcurrentDictionary<string, string> tags = new(StringComparer.Ordinal);

        public void Add(string tagKey, string tagValue) => tags[tagKey] = tagValue;

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => tags.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
