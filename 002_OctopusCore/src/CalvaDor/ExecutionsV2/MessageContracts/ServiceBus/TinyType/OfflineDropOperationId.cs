using Octopus.Data.Model.Cloning;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one offline drop operation (a file written, a package dropped, a journal entry
/// written); the success or failure event that ends it carries the same id.
/// </summary>
public class OfflineDropOperationId : CaseSensitiveStringTinyType, IDeepCloneable<OfflineDropOperationId>, IEquatable<OfflineDropOperationId>
{
    public OfflineDropOperationId(string value) : base(value)
    {
    }

    /// <summary>
    /// A new, unique id.
    /// </summary>
    public OfflineDropOperationId() : this(Guid.NewGuid().ToString("N"))
    {
    }

    /// <summary>
    /// A tiny type never changes once made, so its clone is itself.
    /// </summary>
    public OfflineDropOperationId DeepClone() => this;

    public bool Equals(OfflineDropOperationId? other) => base.Equals(other);
}
