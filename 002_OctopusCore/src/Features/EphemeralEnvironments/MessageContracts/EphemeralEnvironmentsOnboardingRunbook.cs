/*
 * Immutable pairing of a runbook id with its name, set once through the constructor.
 */
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class EphemeralEnvironmentsOnboardingRunbook
{
    public EphemeralEnvironmentsOnboardingRunbook(RunbookId id, string name)
    {
        Id = id;
        Name = name;
    }

    public RunbookId Id { get; }
    public string Name { get; }
}
