/*
 * Maximum id and version lengths for step package metadata, both set to 224.
 */
namespace Octopus.Core.StepPackages;

public static class StepPackageMetadataConstraints
{
    public const int MaxIdLength = 224;
    public const int MaxVersionLength = 224;
}
