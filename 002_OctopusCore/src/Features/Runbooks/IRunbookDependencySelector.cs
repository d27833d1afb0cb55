/*
 * Declares how default packages and git references are chosen for a runbook process: packages
 * asynchronously with project and runbook context, and git references synchronously from the
 * process alone.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Runbooks;

[SuppressMessage("ReSharper", "ParameterTypeCanBeEnumerable.Global")]
public interface IRunbookDependencySelector
{
    Task<IEnumerable<SelectedPackage>> GetDefaultPackages(ProjectReference project, Runbook runbook, RunbookProcess process, CancellationToken cancellationToken);
    IEnumerable<SelectedGitResource> GetDefaultGitReferences(RunbookProcess process);
}
