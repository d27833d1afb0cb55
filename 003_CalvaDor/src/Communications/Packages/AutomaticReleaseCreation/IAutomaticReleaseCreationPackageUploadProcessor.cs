/*
 * Declares an asynchronous notification that takes a principal, a package id and its version, plus
 * a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Users;
using Octopus.Versioning;

namespace CalvaDor.Communications.Packages.AutomaticReleaseCreation
{
    public interface IAutomaticReleaseCreationPackageUploadProcessor
    {
        Task NotifyPackagePushed(IOctopusPrincipalInternal octopusPrincipal, string packageId, IVersion packageVersion, CancellationToken cancellationToken);
    }
}
