namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// The source of the step packages that ship with the server, read from a folder on disk. Registered apart from the
    /// other kind of source so each can be decorated with the compatibility check on its own.
    /// </summary>
    public interface ILocalStepPackageSource : IStepPackageSource
    {
    }
}
