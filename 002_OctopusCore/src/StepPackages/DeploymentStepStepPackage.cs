/*
 * Models a deployment step package as an IStepPackage. Its identifier comes from the step
 * metadata's Id and Version, and a null discovery account list becomes an empty array. Where it
 * may run depends on whether the metadata names a deployment target: with a target it runs on a
 * server or worker and needs a target role; without one it may also run on a target.
 */
namespace Octopus.Core.StepPackages
{
    public class DeploymentStepStepPackage : IStepPackage
    {
        public DeploymentStepStepPackage(DeploymentStepMetadata metadata, string[]? supportedDiscoveryAccountTypes = null)
        {
            StepMetadata = metadata;
            // Metadata returns StepMetadata, so StepMetadata must be assigned before this line.
            // Swapping the two lines would dereference null here.
            Identifier = StepPackageIdentifier.Create(Metadata.Id, Metadata.Version.ToString());
            SupportedDiscoveryAccountTypes = supportedDiscoveryAccountTypes ?? Array.Empty<string>();
        }

        public StepPackageIdentifier Identifier { get; }
        public DeploymentStepMetadata StepMetadata { get; }
        public IStepPackageMetadata Metadata => StepMetadata;
        public StepPackageTargetIdentifier? DeploymentTargetIdentifier => StepMetadata.GetAssociatedDeploymentTargetIdentifier();
        public string[] SupportedDiscoveryAccountTypes { get; }

        public ExecutionLocation ExecutionLocation =>
            // If a step package is not associated with a deployment target, then it is dynamic,
            // and could be run in TaskExecutionPackageCreationRole.
            StepMetadata.DeploymentTargetId == null
                ? ExecutionLocation.ServerOrWorkerOrTarget
                : ExecutionLocation.ServerOrWorker;

        /// <summary>
        /// True only when the metadata names a DeploymentTargetId, because only then is
        /// ExecutionLocation ServerOrWorker.
        /// </summary>
        public bool RequiresTargetRole => ExecutionLocation == ExecutionLocation.ServerOrWorker;
    }
}
