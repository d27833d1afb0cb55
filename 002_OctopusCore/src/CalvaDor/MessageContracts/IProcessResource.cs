using System.Collections.Generic;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A process as the API carries it: its steps in order.
/// </summary>
public interface IProcessResource
{
    IList<DeploymentStepResource> Steps { get; }
}
