using System.Collections.Generic;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A process as the second version of the API carries it: its elements in order, deployment steps
/// and process template usages alike.
/// </summary>
public interface IProcessV2Resource
{
    IList<ProcessElementResource> Steps { get; }
}
