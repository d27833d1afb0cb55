using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of one plan for releasing the package locks a task holds on a machine; a clone of the
/// plan keeps it.
/// </summary>
public class ReleasePackageLocksPlanId : GuidTinyType
{
    public ReleasePackageLocksPlanId(Guid value) : base(value)
    {
    }

    /// <summary>
    /// A new, random id.
    /// </summary>
    public ReleasePackageLocksPlanId() : base(Guid.NewGuid())
    {
    }
}
