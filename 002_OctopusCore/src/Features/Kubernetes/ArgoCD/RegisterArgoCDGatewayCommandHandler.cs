/*
 * Registers an Argo CD gateway for a gRPC client and returns the credentials it needs to connect.
 * The handler validates the referenced environments and tenants, deletes any gateway already bound
 * to the client ID, and issues a fresh authentication token on that client's GrpcClient record. It
 * then evicts the cached client, stores a new gateway, posts an analytics event, and returns the
 * gateway resource with the token and the gRPC certificate thumbprint. The order matters:
 * validation throws before anything is written, removal precedes the add so the client ends up
 * with one gateway, and cache eviction follows the token change.
 */
#region

using FluentValidation.Results;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Grpc.Authentication;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Grpc;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Grpc;
using Octopus.Core.Features.Kubernetes.ArgoCD.Mapping;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;

#endregion

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class RegisterArgoCDGatewayCommandHandler : IHandleCommand<RegisterArgoCDGatewayCommand, RegisterArgoCDGatewayResponse>
    {
        private readonly IAmplitudeAnalyticsService analyticsService;
        private readonly IOctopusPrincipalInternal user;
        private readonly IClock clock;
        private readonly IDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayDocumentStore;
        /// <summary>
        /// Wrapped in the constructor as a system runner, so every query, add and update in
        /// CreateOrUpdateGrpcClient goes through that wrapper rather than the injected store
        /// directly.
        /// </summary>
        private readonly IDocumentStore<Model.Grpc.GrpcClient, CalvaDor.MessageContracts.Grpc.GrpcClientId> grpcClientDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Environments.DeploymentEnvironmentBase, string> environmentsDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantsDocumentStore;
        private readonly IGrpcClientCache grpcClientCache;
        private readonly IReadOnlyDocumentStore<GrpcCertificateConfiguration, string> grpcCertificateConfiguration;

        public RegisterArgoCDGatewayCommandHandler(
            IDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayDocumentStore,
            IDocumentStore<Model.Grpc.GrpcClient, CalvaDor.MessageContracts.Grpc.GrpcClientId> grpcClientDocumentStore,
            IReadOnlyDocumentStore<Model.Environments.DeploymentEnvironmentBase, string> environmentsDocumentStore,
            IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantsDocumentStore,
            IAmplitudeAnalyticsService analyticsService,
            IOctopusPrincipalInternal user,
            IClock clock,
            IGrpcClientCache grpcClientCache,
            IReadOnlyDocumentStore<GrpcCertificateConfiguration, string> grpcCertificateConfiguration)
        {
            this.analyticsService = analyticsService;
            this.user = user;
            this.clock = clock;
            this.gatewayDocumentStore = gatewayDocumentStore;
            // The reason string states why the wrapper is needed: GrpcClient is system-level,
            // while the gateways that reference it are space-level.
            this.grpcClientDocumentStore = grpcClientDocumentStore.AsSystemRunner<Model.Grpc.GrpcClient, CalvaDor.MessageContracts.Grpc.GrpcClientId>("The GrpcClient is a system-level resource that's FK'd to space-level resources.");
            this.environmentsDocumentStore = environmentsDocumentStore;
            this.tenantsDocumentStore = tenantsDocumentStore;
            this.grpcClientCache = grpcClientCache;
            this.grpcCertificateConfiguration = grpcCertificateConfiguration;
        }

        public async Task<RegisterArgoCDGatewayResponse> Handle(RegisterArgoCDGatewayCommand command, CancellationToken cancellationToken)
        {
            // Failures from both loaders go into this list before anything is checked, so one
            // exception reports environment and tenant problems together instead of stopping at
            // the first.
            var validationFailures = new List<ValidationFailure>();

            // The string argument is the property name attached to any failure; the loaded
            // environments are kept for AddEnvironments further down.
            var (environments, environmentsValidationFailure) = await ArgoCDGatewayRelatedDocumentLoaders.LoadAndValidateEnvironments(environmentsDocumentStore, command.Environments, "Environments", cancellationToken);
            if (environmentsValidationFailure is not null)
            {
                validationFailures.Add(environmentsValidationFailure);
            }

            var (tenants, tenantsValidationFailure) = await ArgoCDGatewayRelatedDocumentLoaders.LoadAndValidateTenants(tenantsDocumentStore, command.Tenants, "Tenants", cancellationToken);
            if (tenantsValidationFailure is not null)
            {
                validationFailures.Add(tenantsValidationFailure);
            }

            // Throwing here happens before any removal, ID allocation or token change, so a
            // rejected command leaves stored data untouched.
            if (validationFailures.Count > 0)
            {
                // The gatewayService will have already validated everything, so this will only happen if something has gone really badly wrong or we've received malformed data
                // e.g. a list of environments / tenants that don't exist.
                throw new DomainValidationException(new ValidationResult(validationFailures));
            }

            // Done before the new gateway is added; otherwise the single-result lookup inside
            // could later find two gateways for the same client.
            await RemoveExistingGatewayIfExists(command, cancellationToken);

            var gatewayId = await gatewayDocumentStore.AllocateId(cancellationToken);

            // Create or update the GrpcClient with a new authentication token
            var authenticationToken = await CreateOrUpdateGrpcClient(command, cancellationToken);

            // Reset the cached client so the new authentication token is picked up.
            grpcClientCache.Remove(command.ClientId);

            // The gateway is linked to the gRPC client through command.ClientId, which is the same
            // key RemoveExistingGatewayIfExists matches on during the next registration.
            var newGateway = new ArgoCDGateway(gatewayId, command.SpaceId, command.Name, command.ClientId);
            newGateway.AddEnvironments(environments);
            newGateway.AddTenants(tenants);
            newGateway.ChangeWebUIUri(command.WebUIUri);
            await gatewayDocumentStore.Add(newGateway, cancellationToken);
            // Called only after Add has completed, so it does not run if storing the gateway
            // throws.
            newGateway.MarkAsRegistered();

            // The event records the acting user, the current instant from the injected clock, and
            // the gateway's name and space.
            await analyticsService.PostBackendEvents([new ArgoCDInstanceRegisteredAnalyticsEvent(user.Id.ToUserId(), clock.GetCurrentInstant(), newGateway.Name, newGateway.SpaceId)], cancellationToken);

            // The singleton certificate configuration is read only for its thumbprint, which is
            // returned alongside the plain token.
            var certificate = await grpcCertificateConfiguration.GetAsync(GrpcCertificateConfiguration.SingletonId, cancellationToken);

            return new RegisterArgoCDGatewayResponse(newGateway.ToArgoCDGatewayResource(), authenticationToken, certificate.Thumbprint);
        }

        /// <summary>
        /// A new token is generated on every call, even when the client already exists, so each
        /// re-registration replaces the stored token and returns the new value.
        /// </summary>
        private async Task<string> CreateOrUpdateGrpcClient(RegisterArgoCDGatewayCommand command, CancellationToken cancellationToken)
        {
            var authenticationToken = Model.Grpc.GrpcClient.GenerateAuthenticationToken();

            // SingleOrDefaultAsync yields null when no client has this ID and throws if more than
            // one does, so the create branch runs only for a first registration.
            var grpcClient = await grpcClientDocumentStore.Query().Where(c => c.ClientId == command.ClientId).SingleOrDefaultAsync(cancellationToken);
            if (grpcClient is null)
            {
                grpcClient = new Model.Grpc.GrpcClient(command.ClientId, authenticationToken, GrpcClientType.ArgoCDGateway);
                await grpcClientDocumentStore.Add(grpcClient, cancellationToken);
            }
            else
            {
                grpcClient.UpdateAuthenticationToken(authenticationToken);
                await grpcClientDocumentStore.Update(grpcClient, cancellationToken);
            }

            return authenticationToken;
        }

        /// <summary>
        /// Looks up a gateway by its GrpcClientId and deletes it if one is found; when none exists,
        /// nothing happens.
        /// </summary>
        private async Task RemoveExistingGatewayIfExists(RegisterArgoCDGatewayCommand command, CancellationToken cancellationToken)
        {
            // Remove any existing gateway for this client, otherwise we will have multiple gateways
            var existingGateway = await gatewayDocumentStore.Query().SingleOrDefaultAsync(g => g.GrpcClientId == command.ClientId, cancellationToken);
            if (existingGateway is not null)
            {
                // With enforceVetoRules set to false, the delete bypasses veto rules, so the old
                // gateway is removed even where those rules would object.
                await gatewayDocumentStore.Remove(existingGateway, cancellationToken, enforceVetoRules: false);
            }
        }
    }
}
