using Octopus.TinyTypes;

namespace Octopus.Core.Features.Retention.MessageContracts;

/// <summary>
/// How the default machine package cache policy keeps packages. The handler accepts Quantities and
/// FreeSpace and refuses any other value.
/// </summary>
public class DefaultMachinePackageCacheRetentionStrategy : CaseInsensitiveStringTinyType
{
    public DefaultMachinePackageCacheRetentionStrategy(string value) : base(value)
    {
    }

    public static DefaultMachinePackageCacheRetentionStrategy Quantities = new(nameof(Quantities));
    public static DefaultMachinePackageCacheRetentionStrategy FreeSpace = new(nameof(FreeSpace));
}
