/*
 * Maps offline drop endpoints between model and resource. Such an endpoint holds an applications
 * directory, a working directory, an optional sensitive-variables password and a drop destination.
 * MapToResource copies the fields and wraps the password with ToSensitiveValue. CreateModel
 * validates the two directories, resolves the password against any existing model, and then builds
 * a new model with trimmed strings. Its destination comes from either the nested Destination or
 * the flat DropFolderPath.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Data.Model;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class OfflineDropEndpointMapper : IMapEndpoint
    {
        public ValueTask<EndpointResource> MapToResource(Endpoint model, CancellationToken cancellationToken)
        {
            var castedModel = (OfflineDropEndpoint)model;
            var offlineDropEndpointResource = new OfflineDropEndpointResource
            {
                ApplicationsDirectory = castedModel.ApplicationsDirectory,
                OctopusWorkingDirectory = castedModel.OctopusWorkingDirectory,
                SensitiveVariablesEncryptionPassword = castedModel.SensitiveVariablesEncryptionPassword.ToSensitiveValue(),
                Destination = castedModel.Destination != null
                    ? new OfflineDropDestinationResource
                    {
                        DestinationType = castedModel.Destination.DestinationType,
                        DropFolderPath = castedModel.Destination.DropFolderPath
                    }
                    : null,
                DropFolderPath = castedModel.Destination?.DropFolderPath
            };
            return ValueTask.FromResult((EndpointResource)offlineDropEndpointResource);
        }

        public ValueTask<Endpoint> CreateModel(EndpointResource resource, Endpoint existing, CancellationToken cancellationToken)
        {
            var offlineDropResource = resource.CastEndpointResource<OfflineDropEndpointResource>();
            // On update the existing endpoint must be an offline drop, and its password is the
            // only value read from it.
            var modelToBeUpdated = existing is not null ? existing.CastEndpoint<OfflineDropEndpoint>() : null;

            ValidateResource(offlineDropResource);

            // On create, the new value is trimmed and converted, giving null when either the
            // password resource or its NewValue is null. On update, the resource value and the
            // stored password both go to ToSensitiveStringOrExisting.
            var sensitiveVariablesEncryptionPassword = modelToBeUpdated is not null
                ? offlineDropResource.SensitiveVariablesEncryptionPassword.ToSensitiveStringOrExisting(modelToBeUpdated.SensitiveVariablesEncryptionPassword)
                : offlineDropResource.SensitiveVariablesEncryptionPassword?.NewValue?.Trim().ToSensitiveString();

            return ValueTask.FromResult((Endpoint)new OfflineDropEndpoint
            {
                // The nested Destination takes precedence over the flat path. For example, no
                // Destination with DropFolderPath ' D:\Drops ' gives a FileSystem destination at
                // D:\Drops, while no Destination with an empty path gives a default
                // OfflineDropDestination.
                Destination = offlineDropResource.Destination == null
                    ? string.IsNullOrEmpty(offlineDropResource.DropFolderPath)
                        ? new OfflineDropDestination()
                        : new OfflineDropDestination
                        {
                            DestinationType = OfflineDropDestinationType.FileSystem,
                            DropFolderPath = offlineDropResource.DropFolderPath.Trim()
                        }
                    : new OfflineDropDestination
                    {
                        DestinationType = offlineDropResource.Destination.DestinationType,
                        DropFolderPath = offlineDropResource.Destination.DropFolderPath?.Trim()
                    },
                ApplicationsDirectory = offlineDropResource.ApplicationsDirectory.Trim(),
                OctopusWorkingDirectory = offlineDropResource.OctopusWorkingDirectory.Trim(),
                SensitiveVariablesEncryptionPassword = sensitiveVariablesEncryptionPassword
            });
        }

        /// <summary>
        /// The checks run in order and throw on the first failure, so a resource missing both
        /// directories reports only the applications directory.
        /// </summary>
        void ValidateResource(OfflineDropEndpointResource resource)
        {
            if (string.IsNullOrEmpty(resource.ApplicationsDirectory))
                throw new DomainException("Please provide an application directory for this offline drop.");

            if (string.IsNullOrEmpty(resource.OctopusWorkingDirectory))
                throw new DomainException("Please provide a working directory for this offline drop.");
        }
    }
}
