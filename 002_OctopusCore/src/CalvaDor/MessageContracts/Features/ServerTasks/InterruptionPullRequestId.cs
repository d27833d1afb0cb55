using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Holds the id of a interruption pull request as a string, compared without regard to case.
/// </summary>
public class InterruptionPullRequestId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public InterruptionPullRequestId(string value) : base(value)
    {
    }
}
