using Octopus.Shared;

namespace Octopus.Core.Packages.Oci
{
    /// <summary>
    /// Raised when an OCI registry answers a manifest request with a manifest that cannot be used
    /// (missing, or without the single layer a package needs).
    /// </summary>
    public class InvalidOciManifestException : ControlledFailureException
    {
        public InvalidOciManifestException(string message) : base(message) { }
    }
}
