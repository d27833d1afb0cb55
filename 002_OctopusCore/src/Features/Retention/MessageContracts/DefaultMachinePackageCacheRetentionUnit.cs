using Octopus.TinyTypes;

namespace Octopus.Core.Features.Retention.MessageContracts;

/// <summary>
/// The unit a machine package cache quantity is counted in. The handler parses it into the stored
/// unit by name, so its values are the names of that enum's members.
/// </summary>
public class DefaultMachinePackageCacheRetentionUnit : CaseInsensitiveStringTinyType
{
    public DefaultMachinePackageCacheRetentionUnit(string value) : base(value)
    {
    }

    public static DefaultMachinePackageCacheRetentionUnit Items = new(nameof(Items));
}
