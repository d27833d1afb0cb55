/*
 * Describes a step package: its identifier, its metadata, its execution location, whether it needs
 * a target role and which discovery account types it supports.
 */
using Octopus.Versioning;

namespace Octopus.Core.StepPackages
{
    public interface IStepPackage
    {
        StepPackageIdentifier Identifier { get; }
        IStepPackageMetadata Metadata { get; }
        bool RequiresTargetRole { get; }
        ExecutionLocation ExecutionLocation { get; }
        string[] SupportedDiscoveryAccountTypes { get; }
    }
}
