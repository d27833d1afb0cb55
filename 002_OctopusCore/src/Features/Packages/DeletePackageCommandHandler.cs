/*
 * Deletes one built-in feed package. The command id is parsed into a package id and version, the
 * package is found in the repository index, and it is removed with an audit event recording the
 * space. An unparseable id and an unindexed package both surface as EntityNotFoundException.
 */
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Packages;

internal class DeletePackageCommandHandler(IBuiltInPackageRepository builtInPackageRepository, Lazy<ISpacePartition> spacePartition) : IHandleCommand<DeletePackageCommand, DeletePackageResponse>
{
    public async Task<DeletePackageResponse> Handle(DeletePackageCommand command, CancellationToken cancellationToken)
    {
        var packageIdAndVersion = PackageResourceHelper.ParseResourceVersion(command.Id.ToString());
        if (packageIdAndVersion == null)
            throw new EntityNotFoundException();

        var packageToDelete = await builtInPackageRepository.GetIndexedPackageAsync(packageIdAndVersion.Value.PackageId, packageIdAndVersion.Value.Version, cancellationToken);
        if (packageToDelete == null)
            throw new EntityNotFoundException();
        // The event is built from the package passed to the callback, and the space id comes from
        // the lazily resolved partition.
        await builtInPackageRepository.RemovePackage(packageToDelete,
            p => Event.Build(EventCategory.Deleted, spacePartition.Value.GetSpaceId()).Append("Package ").Append(p.PackageId).Append(" version ").Append(p.Version.ToString()).Append(" was deleted from the built-in repository via the Packages API"),
            cancellationToken);

        await Task.CompletedTask;

        return new DeletePackageResponse();
    }
}
