namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Processes a successfully acquired step package
    ///  For example, we may want to keep the step in a file-system, or keep it in a DB. That choice depends on the policy.
    /// </summary>
    public interface IStepPackageProcessor
    {
        /// <summary>
        /// Receives a package that was already acquired. Where it is kept depends on the
        /// implementation.
        /// </summary>
        Task Process(IStepPackage stepPackage, CancellationToken cancellationToken);
    }
}
