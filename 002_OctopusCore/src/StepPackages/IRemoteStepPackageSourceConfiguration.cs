namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// Represents the ability to determine if something is able to be polled for packages
    /// Both built-in and scripting-based strategies should have a configuration that implements this
    /// </summary>
    public interface IRemoteStepPackageSourceConfiguration
    {
        /// <summary>
        /// IsConfigured decides whether the source can be polled at all.
        /// </summary>
        bool IsConfigured { get; }
        string Url { get; }
    }
}
