/*
 * Usage record for a variable set, carrying its identifier, owner id, owner type and frozen flag.
 * Only Id has a public setter; the rest are fixed by the constructor.
 */
using Octopus.Core.Model.Variables;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Indexes.Relationships;

class VariableSetUsage : IUsageResult<VariableSetIdentifier>
{
    public VariableSetIdentifier Id { get; set; }
    public string OwnerId { get; private set; }
    public bool IsFrozen { get; private set; }
    public VariableSetOwnerType OwnerType { get; private set; }
    /// <summary>
    /// The display name is derived from the legacy string form of Id.
    /// </summary>
    public string Name => "Variables " + Id.ToLegacyStringId();

    public VariableSetUsage(VariableSetIdentifier id, string ownerId, bool isFrozen, VariableSetOwnerType ownerType)
    {
        Id = id;
        OwnerId = ownerId;
        IsFrozen = isFrozen;
        OwnerType = ownerType;
    }
}
