/*
 * Declares a synchronous mapping from a RunbookProcess to the RunbookProcessV2Resource shape,
 * parallel to the non-V2 runbook process mapper.
 */
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.RunbookProcesses.Mapping;

public interface ICreateRunbookProcessV2ResourceFromRunbookProcess
{
    RunbookProcessV2Resource Create(RunbookProcess source);
}
