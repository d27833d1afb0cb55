namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Implement this interface if the package source is only to be used for development or diagnostic activity.
    /// It is ignored during polling if <see cref="IsEnabled"/> is false
    /// </summary>
    public interface IDevStepPackageSource : IStepPackageSource
    {
        /// <summary>
        /// Read at polling time, so a source can be switched off without being removed.
        /// </summary>
        bool IsEnabled { get; }
    }
}
