/*
 * Applies a signing key configuration change. First the requested hosting location is checked
 * against the locations that the feature toggle allows. Then the stored configuration is loaded
 * and checked for update permission, and its periods and location are overwritten and saved. The
 * saved configuration is returned mapped to a resource. The location check comes before the store
 * is read, so an unsupported location fails with ArgumentException whether or not the caller may
 * update.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration.Signing.MessageContracts;
using Octopus.Core.Features.GitHub;
using Octopus.Core.Features.Signing.Mapping;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Configuration.Signing
{
    public class SetSigningKeyConfigurationCommandHandler : IHandleCommand<SetSigningKeyConfigurationCommand, SetSigningKeyConfigurationResponse>
    {
        readonly ISigningKeyConfigurationStore signingKeyConfigurationStore;
        readonly IAccessChecker<Octopus.Core.Model.Signing.SigningKeyConfiguration> accessChecker;
        readonly GitHubAppForSelfHostedOctopusInstancesFeatureToggle gitHubAppForSelfHostedOctopusInstancesFeatureToggle;

        public SetSigningKeyConfigurationCommandHandler(ISigningKeyConfigurationStore signingKeyConfigurationStore, IAccessChecker<Model.Signing.SigningKeyConfiguration> accessChecker, GitHubAppForSelfHostedOctopusInstancesFeatureToggle gitHubAppForSelfHostedOctopusInstancesFeatureToggle)
        {
            this.signingKeyConfigurationStore = signingKeyConfigurationStore;
            this.accessChecker = accessChecker;
            this.gitHubAppForSelfHostedOctopusInstancesFeatureToggle = gitHubAppForSelfHostedOctopusInstancesFeatureToggle;
        }

        public async Task<SetSigningKeyConfigurationResponse> Handle(SetSigningKeyConfigurationCommand command, CancellationToken cancellationToken)
        {
            // External is accepted only while the toggle is enabled; for example, with the toggle
            // off, a command asking for External is rejected just below.
            var supportedLocations = (await gitHubAppForSelfHostedOctopusInstancesFeatureToggle.IsEnabled(cancellationToken))
                ? new[] { PublicKeyHostingLocation.Internal, PublicKeyHostingLocation.External }
                : new[] { PublicKeyHostingLocation.Internal };

            // A null location is treated as Internal, which both toggle states accept.
            var publicKeyHostingLocation = command.PublicKeyHostingLocation ?? PublicKeyHostingLocation.Internal;
            if (!supportedLocations.Contains(publicKeyHostingLocation))
            {
                throw new ArgumentException($"The key hosting location {command.PublicKeyHostingLocation} is not valid.");
            }

            var configuration = signingKeyConfigurationStore.Get();
            // Permission is asserted before any field is assigned, so a refused caller leaves the
            // loaded configuration unchanged and nothing is saved.
            accessChecker.AssertCanUpdate(configuration);

            configuration.ExpireAfterDays = command.ExpireAfterDays;
            configuration.RevokeAfterDays = command.RevokeAfterDays;
            configuration.PublicKeyHostingLocation = publicKeyHostingLocation.ToModel();
            await signingKeyConfigurationStore.Set(configuration, cancellationToken);

            // The response is mapped from the object just saved, so it shows the values written
            // without a second read.
            return new SetSigningKeyConfigurationResponse(configuration.ToSigningKeyConfigurationResource());
        }
    }
}
