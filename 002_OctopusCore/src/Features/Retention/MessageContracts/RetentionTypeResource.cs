/*
 * Fixed set of retention types as case-insensitive string tiny types, each wrapping its own member
 * name. The protected constructor keeps new values inside this class or its subclasses.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Retention.MessageContracts;

public class RetentionTypeResource : CaseInsensitiveStringTinyType
{
    protected RetentionTypeResource(string retentionType) : base(retentionType)
    {
    }
    public static readonly RetentionTypeResource MachinePackageCache = new(nameof(MachinePackageCache));
    public static readonly RetentionTypeResource LifecycleTentacle = new(nameof(LifecycleTentacle));
    public static readonly RetentionTypeResource LifecycleRelease = new(nameof(LifecycleRelease));
    public static readonly RetentionTypeResource RunbookRetention = new(nameof(RunbookRetention));
    /// <summary>
    /// Fifth value, alongside the four concrete policy kinds.
    /// </summary>
    public static readonly RetentionTypeResource Unknown = new(nameof(Unknown));
}
