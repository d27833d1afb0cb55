/*
 * Declares a synchronous mapping from a RunbookProcess to a RunbookProcessResource, alongside a
 * separate V2 mapper.
 */
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.RunbookProcesses.Mapping;

public interface ICreateRunbookProcessResourceFromRunbookProcess
{
    RunbookProcessResource Create(RunbookProcess source);
}
