using Octopus.Data.Model.Cloning;
using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.Model.Planning;

public class VersionDeepCloner: IDeepCloner<IVersion>
{
    /// <summary>
    /// Hands back the same instance, so callers share the value.
    /// </summary>
    public static IVersion DeepClone(IVersion input)
        // IVersion is immutable, so it's safe to just return the same reference without cloning
        => input;
}
