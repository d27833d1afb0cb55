/*
 * Limits master-key processing of project template variable sets to those with at least one
 * sensitive variable. A set with no variables is skipped, because Any returns false on an empty
 * sequence.
 */
using System.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ProjectTemplates;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ProjectTemplateVariableSetMasterKeyAction : AbstractMasterKeyAction<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier>
{
    public ProjectTemplateVariableSetMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override bool ShouldHandle(ProjectTemplateVariableSet set)
    {
        return set.Variables.Any(v => v.IsSensitive);
    }
}
