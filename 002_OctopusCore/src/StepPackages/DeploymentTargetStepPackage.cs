/*
 * Models a deployment target package as an IStepPackage. The identifier is built from the target
 * metadata's Id and Version. Discovery support and account types come from the constructor, and
 * null arrays become empty. The package can always run on a server, worker or target, and it never
 * requires a target role.
 */
namespace Octopus.Core.StepPackages
{
    public class DeploymentTargetStepPackage : IStepPackage
    {
        public DeploymentTargetStepPackage(DeploymentTargetMetadata metadata, bool supportsDiscovery = false, string[] supportedAccountTypes = null, string[] supportedDiscoveryAccountTypes = null)
        {
            TargetMetadata = metadata;
            // Metadata reads TargetMetadata, so the assignment above has to happen first.
            Identifier = StepPackageIdentifier.Create(Metadata.Id, Metadata.Version.ToString());
            SupportsDiscovery = supportsDiscovery;
            SupportedAccountTypes = supportedAccountTypes ?? Array.Empty<string>();
            SupportedDiscoveryAccountTypes = supportedDiscoveryAccountTypes ?? Array.Empty<string>();
        }

        public StepPackageIdentifier Identifier { get; }
        public DeploymentTargetMetadata TargetMetadata { get; }
        public IStepPackageMetadata Metadata => TargetMetadata;
        public bool SupportsDiscovery { get; }
        public string[] SupportedAccountTypes { get; }
        public string[] SupportedDiscoveryAccountTypes { get; }

        /// <summary>
        /// The value is fixed, unlike step packages, so RequiresTargetRole below is always false.
        /// </summary>
        public ExecutionLocation ExecutionLocation => ExecutionLocation.ServerOrWorkerOrTarget;
        public bool RequiresTargetRole => false;
    }
}
