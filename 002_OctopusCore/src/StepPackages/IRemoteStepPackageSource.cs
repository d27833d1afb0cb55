namespace Octopus.Core.StepPackages
{
    /// <summary>
    /// The source of a step package feed the server polls over the network. Registered apart from the
    /// other kind of source so each can be decorated with the compatibility check on its own.
    /// </summary>
    public interface IRemoteStepPackageSource : IStepPackageSource
    {
    }
}
