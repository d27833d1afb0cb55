/*
 * Trigger filter that reports type GitFilter and keeps Git trigger sources in a collection that
 * starts empty.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Triggers
{
    public class GitFilterResource : TriggerFilterResource
    {
        public override TriggerFilterType FilterType => TriggerFilterType.GitFilter;
        public ReferenceCollection<GitTriggerSourceResource> Sources { get; set; } = new();
    }
}
