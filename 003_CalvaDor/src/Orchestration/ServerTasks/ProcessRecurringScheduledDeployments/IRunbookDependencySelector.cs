/*
 * Declares how a runbook's default dependencies are chosen. Packages are selected asynchronously
 * from the project, runbook and process, while Git references are derived synchronously from the
 * process alone.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Resources;

namespace CalvaDor.Orchestration.ServerTasks.ProcessRecurringScheduledDeployments
{
    public interface IRunbookDependencySelector
    {
        Task<IEnumerable<SelectedPackage>> GetDefaultPackages(ProjectReference project, Runbook runbook, RunbookProcess process, CancellationToken cancellationToken);
        IEnumerable<SelectedGitResource> GetDefaultGitReferences(RunbookProcess process);
    }
}
