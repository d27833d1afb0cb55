/*
 * Task kinds, with explicit values 0 for deployment and 1 for runbook run.
 */
namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public enum TaskType
{
    Deployment = 0,

    RunbookRun = 1
}
