/*
 * Declares an async step that applies a runbook process resource to a runbook process and returns
 * FluentValidation results.
 */
using FluentValidation.Results;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Model.Projects.Updaters;

public interface IRunbookProcessUpdaterAndValidator
{
    Task<ValidationResult> UpdateAndValidate(RunbookProcess process, RunbookProcessV2Resource resource, ProjectReference projectReference, Runbook runbook, CancellationToken cancellationToken);
}
