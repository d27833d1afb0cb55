using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// The id of the execution that waits for Argo CD pull requests to be merged.
/// </summary>
public class WaitForArgoCDPullRequestsMergedExecutionId : GuidTinyType
{
    public WaitForArgoCDPullRequestsMergedExecutionId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public WaitForArgoCDPullRequestsMergedExecutionId() : base(Guid.NewGuid())
    {
    }
}
