/*
 * Gets the release notes for a package by its key, asynchronously. The attribute marks the members
 * as used implicitly.
 */
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Packages;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
public interface IPackageNotesRetriever
{
    Task<PackageNotes> GetReleaseNotes(PackageKey packageKey, CancellationToken cancellationToken);
}
