/*
 * Declares runbook run machine links, keyed by int, as related documents with no rules of their
 * own.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RunbookRunRelatedMachineRestrictionDefinition : RelatedDocumentRestrictionDefinition<RunbookRunRelatedMachine, int>
    {
    }
}
