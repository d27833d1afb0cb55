/*
 * Names the runbook a trigger acts on, by id and by tag references.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public interface IRunbookTriggerAction
    {
        string RunbookId { get; }
        ReferenceCollection<TagCanonicalId> RunbookTags { get; }
    }
}
