/*
 * Deletes several built-in feed packages in one command, working through the ids in order. Each id
 * string is parsed into a package id and version, looked up in the repository index, and passed to
 * RemovePackage along with a callback that builds the deletion event. Any id that fails to parse
 * or is not indexed throws EntityNotFoundException and ends the loop. Ids handled before that
 * point have already been sent to RemovePackage.
 */
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Packages
{
    internal class BulkDeletePackagesCommandHandler : IHandleCommand<BulkDeletePackagesCommand, BulkDeletePackagesResponse>
    {
        readonly IBuiltInPackageRepository builtInPackageRepository;
        /// <summary>
        /// The space partition is resolved only when the event callback reads Value, not when the
        /// handler is built.
        /// </summary>
        readonly Lazy<ISpacePartition> spacePartition;

        public BulkDeletePackagesCommandHandler(IBuiltInPackageRepository builtInPackageRepository, Lazy<ISpacePartition> spacePartition)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.spacePartition = spacePartition;
        }

        public async Task<BulkDeletePackagesResponse> Handle(BulkDeletePackagesCommand command, CancellationToken cancellationToken)
        {
            foreach (var id in command.Ids)
            {
                // A null result means the id string does not have a recognisable
                // package-and-version shape.
                var packageIdAndVersion = PackageResourceHelper.ParseResourceVersion(id.ToString());
                if (packageIdAndVersion == null)
                    throw new EntityNotFoundException();

                var packageToDelete =
                    await builtInPackageRepository.GetIndexedPackageAsync(packageIdAndVersion.Value.PackageId, packageIdAndVersion.Value.Version, cancellationToken);
                if (packageToDelete == null)
                    throw new EntityNotFoundException();
                // The callback receives the removed package and builds the audit text from it. For
                // example, package Acme.Web at version 1.2.0 gives "Package Acme.Web version 1.2.0
                // was deleted from the built-in repository via the Packages API".
                await builtInPackageRepository.RemovePackage(packageToDelete,
                                                             p => Event.Build(EventCategory.Deleted, spacePartition.Value.GetSpaceId()).Append("Package ").Append(p.PackageId).Append(" version ").Append(p.Version.ToString()).Append(" was deleted from the built-in repository via the Packages API"),
                                                             cancellationToken);
            }

            await Task.CompletedTask;

            return new BulkDeletePackagesResponse();
        }
    }
}
