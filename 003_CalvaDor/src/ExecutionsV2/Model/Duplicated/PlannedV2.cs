using System;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.Duplicated;

/// <summary>
/// This is a duplication of CalvaDor.Extensions.Deployments.Execution.BPT.V2.Planning.PlannedV2 .
/// It was created to allow that to be moved to a common repo, and will be removed when the legacy execution system is removed from octopus.
/// </summary>
public class PlannedV2<T> : IDeepCloneable<PlannedV2<T>>,
                            IEquatable<PlannedV2<T>>
    where T : IDeepCloneable<T>, IEquatable<T>
{
    /// <summary>
    /// A named work item with the correlation id used for its log output.
    /// </summary>
    public PlannedV2(T workItem, string name, CorrelationId correlationId)
    {
        WorkItem = workItem;
        Name = name;
        CorrelationId = correlationId;
    }

    public T WorkItem { get; private set; }

    public string Name { get; private set; }

    public CorrelationId CorrelationId { get; private set; }

    public PlannedV2<T> DeepClone()
    {
        // Only WorkItem is deep cloned. Name is an immutable string and CorrelationId is passed
        // along as it is.
        return new PlannedV2<T>(WorkItem.DeepClone(), Name, CorrelationId);
    }

    /// <summary>
    /// Compares the work item, the name (ordinal, case-sensitive) and the correlation id.
    /// GetHashCode is not overridden here, so it does not follow this equality.
    /// </summary>
    public bool Equals(PlannedV2<T>? other)
    {
        if (other == null)
            return false;

        return WorkItem.Equals(other.WorkItem) &&
               Name.Equals(other.Name) &&
               CorrelationId.Equals(other.CorrelationId);
    }
}
