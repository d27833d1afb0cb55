/*
 * Declares an async call that applies a RunbookProcessV2Resource to a RunbookProcess, with the
 * project and runbook as context, and returns a FluentValidation ValidationResult.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.Projects.Updaters;

public interface IRunbookProcessUpdaterAndValidator
{
    Task<ValidationResult> UpdateAndValidate(RunbookProcess process, RunbookProcessV2Resource resource, ProjectReference projectReference, Runbook runbook, CancellationToken cancellationToken);
}
