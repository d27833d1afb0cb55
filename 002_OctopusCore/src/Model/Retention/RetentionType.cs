/*
 * A closed set of discriminator values. The constructor is private, so only the four static
 * instances exist, and each value is the field's own name, compared case-insensitively.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.Retention;

public class RetentionType : CaseInsensitiveStringTinyType
{
    RetentionType(string value) : base(value)
    {
    }
    
    public static readonly RetentionType MachinePackageCache = new ($"{nameof(MachinePackageCache)}");
    public static readonly RetentionType LifecycleTentacle = new ($"{nameof(LifecycleTentacle)}");
    public static readonly RetentionType LifecycleRelease = new ($"{nameof(LifecycleRelease)}");
    public static readonly RetentionType RunbookRetention = new ($"{nameof(RunbookRetention)}");
}
