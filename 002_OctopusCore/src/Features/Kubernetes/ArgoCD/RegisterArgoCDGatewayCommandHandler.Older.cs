/*
 * Registers an ArgoCD gateway for a client. It first checks the requested environments and
 * tenants, collecting failures from both checks so that a single ValidationException reports them
 * all before anything is written. It then removes any gateway already linked to the same client id
 * and issues a fresh authentication token on the client's GrpcClient record, creating that record
 * if none exists. Finally it stores a new gateway holding the validated environments and tenants,
 * and returns the gateway resource together with the plain token.
 */
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCd.Mapping;
using Octopus.Core.Features.Kubernetes.ArgoCd.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Grpc;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Features.Kubernetes.ArgoCd;

public class RegisterArgoCDGatewayCommandHandler : IHandleCommand<RegisterArgoCDGatewayCommand,
        RegisterArgoCDGatewayResponse>
{
    readonly IDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayDocumentStore;
    readonly IDocumentStore<GrpcClient, GrpcClientId> grpcClientDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentsDocumentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore;

    public RegisterArgoCDGatewayCommandHandler(
        IDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayDocumentStore,
        IDocumentStore<GrpcClient, GrpcClientId> grpcClientDocumentStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentsDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore)
    {
        this.gatewayDocumentStore = gatewayDocumentStore;
        // All GrpcClient queries and writes in this handler go through this wrapped store, not the
        // injected one.
        this.grpcClientDocumentStore = grpcClientDocumentStore.AsSystemRunner(
            "The GrpcClient is a system-level resource that's FK'd to space-level resources.");
        this.environmentsDocumentStore = environmentsDocumentStore;
        this.tenantsDocumentStore = tenantsDocumentStore;
    }

    public async Task<RegisterArgoCDGatewayResponse> Handle(
        RegisterArgoCDGatewayCommand command,
        CancellationToken cancellationToken)
    {
        // Validate environments and tenants before creating anything
        var validationFailures = new List<ValidationFailure>();

        // Both loaders always run, even when the first one fails, so the caller sees environment
        // and tenant problems in one response.
        var (environments, environmentsValidationFailure) = await LoadAndValidateEnvironments(command, cancellationToken);
        if (environmentsValidationFailure != null)
        {
            validationFailures.Add(environmentsValidationFailure);
        }

        var (tenants, tenantsValidationFailure) = await LoadAndValidateTenants(command, cancellationToken);
        if (tenantsValidationFailure != null)
        {
            validationFailures.Add(tenantsValidationFailure);
        }

        if (validationFailures.Count > 0)
        {
            // Throwing here happens before any store write, so an invalid request leaves existing
            // gateways and tokens untouched.
            throw new ValidationException(new ValidationResult(validationFailures));
        }

        // Clean up any existing gateway registered for this client
        await RemoveExistingGatewayIfExists(command, cancellationToken);

        // The gateway id is allocated only after the old gateway for this client has been removed.
        var gatewayId = await gatewayDocumentStore.AllocateId(cancellationToken);
        // The token returned here is the only copy handed back to the caller; it replaces whatever
        // token the client had before.
        var authenticationToken = await CreateOrUpdateGrpcClient(command, cancellationToken);

        var newGateway = new ArgoCDGateway(
            gatewayId,
            command.SpaceId,
            command.Name,
            command.ClientId);

        // All environments and tenants are validated, so we can add them directly
        newGateway.AddEnvironments(environments);
        newGateway.AddTenants(tenants);

        await gatewayDocumentStore.AddAsync(newGateway, cancellationToken);

        // The response pairs the mapped resource with the token generated in
        // CreateOrUpdateGrpcClient.
        return new(newGateway.ToArgoCDGatewayResource(), authenticationToken);
    }

    async Task<string> CreateOrUpdateGrpcClient(RegisterArgoCDGatewayCommand command, CancellationToken cancellationToken)
    {
        // A new token is generated on every call, so registering again with the same client id
        // rotates the credential rather than reusing it.
        var newGatewayAuthenticationToken = GrpcClient.GenerateAuthenticationToken();

        // Clients are matched on ClientId alone, whatever their type.
        var existingGrpcClient = await grpcClientDocumentStore.Query()
            .Where(c => c.ClientId == command.ClientId)
            .SingleOrDefaultAsync(cancellationToken);

        if (existingGrpcClient == null)
        {
            var newGrpcClient = new GrpcClient(
                command.ClientId,
                newGatewayAuthenticationToken,
                GrpcClientType.ArgoCDGateway);

            await grpcClientDocumentStore.AddAsync(newGrpcClient, cancellationToken);
        }
        else
        {
            existingGrpcClient.UpdateAuthenticationToken(newGatewayAuthenticationToken);
            await grpcClientDocumentStore.UpdateAsync(existingGrpcClient, cancellationToken);
        }

        return newGatewayAuthenticationToken;
    }

    async Task<(IReadOnlyList<DeploymentEnvironmentBase> Environments, ValidationFailure? ValidationFailure)>
        LoadAndValidateEnvironments(RegisterArgoCDGatewayCommand command, CancellationToken cancellationToken)
    {
        // An empty environment list is a failure, whereas a null tenant list is accepted as no
        // tenants.
        if (command.Environments.Length == 0)
        {
            return ([], new("Environments", "At least one environment must be specified."));
        }

        var environments = await environmentsDocumentStore.TryGetMany(command.Environments, cancellationToken);
        // Each requested value may be either an id or a slug, and it counts as found if it equals
        // either form of any loaded environment. For example, a request of ["Environments-1",
        // "prod"] that loads only an environment with id Environments-1 and slug dev leaves "prod"
        // unmatched and yields "An environment 'prod' was not found." Except also drops repeated
        // requested values.
        var notFound = command.Environments
            .Except(environments.SelectMany(e => new[]
            {
                e.Id.ToDeploymentEnvironmentIdOrSlug(), e.Slug.ToDeploymentEnvironmentIdOrSlug()
            }))
            .Select(idOrSlug => $"'{idOrSlug}'")
            .ToList();

        if (notFound.Count > 0)
        {
            return
            ([], new("Environments",
                notFound.Count == 1
                    ? $"An environment {notFound[0]} was not found."
                    : $"Environments {notFound.StringJoin(",")} were not found."));
        }

        // This check runs only once every requested value has been found. A single ephemeral
        // environment rejects the whole request.
        var ephemeralEnvironments = environments.OfType<EphemeralDeploymentEnvironment>().ToList();
        if (ephemeralEnvironments.Count > 0)
        {
            var ephemeralEnvironmentIds = ephemeralEnvironments.SelectMany(env =>
                new[] { env.Id.ToDeploymentEnvironmentIdOrSlug(), env.Slug.ToDeploymentEnvironmentIdOrSlug() });
            var requestedEnvironmentIds = command.Environments;
            // Intersecting with the request reports each ephemeral environment in the form the
            // caller used, as its id or as its slug.
            var ephemeralEnvFound = ephemeralEnvironmentIds
                .Intersect(requestedEnvironmentIds)
                .Select(idOrSlug => $"'{idOrSlug}'")
                .ToList();

            return
            ([],
                new("Environments",
                    ephemeralEnvFound.Count == 1
                        ? $"An environment {ephemeralEnvFound[0]} is an ephemeral environment and cannot be used."
                        : $"Environments {ephemeralEnvFound.StringJoin(",")} are ephemeral environments and cannot be used."));
        }

        // No failure is returned here, and the loaded environments go straight into the new
        // gateway.
        return (environments, null);
    }

    async Task<(IReadOnlyList<Tenant> Tenants, ValidationFailure? ValidationFailure)>
        LoadAndValidateTenants(RegisterArgoCDGatewayCommand command, CancellationToken cancellationToken)
    {
        // A missing tenant list means the gateway is registered without tenants.
        if (command.Tenants is null)
        {
            return ([], null);
        }

        var tenants = await tenantsDocumentStore.TryGetMany(command.Tenants, cancellationToken);
        // Tenants are matched the same way as environments: each requested value may equal either
        // the id or the slug of a loaded tenant.
        var notFound = command.Tenants
            .Except(tenants.SelectMany(t => new[]
            {
                t.Id.ToTenantIdOrSlug(), t.Slug.ToTenantIdOrSlug()
            }))
            .Select(idOrSlug => $"'{idOrSlug}'")
            .ToList();

        if (notFound.Count > 0)
        {
            return
            ([],
                new("Tenants",
                    notFound.Count == 1
                        ? $"A tenant {notFound[0]} was not found."
                        : $"Tenants {notFound.StringJoin(",")} were not found."));
        }

        return (tenants, null);
    }

    async Task RemoveExistingGatewayIfExists(RegisterArgoCDGatewayCommand command, CancellationToken cancellationToken)
    {
        // The existing gateway is found through its GrpcClientId, which the constructor of a new
        // gateway sets from the command's ClientId.
        var existingGateway = await gatewayDocumentStore.Query()
            .Where(g => g.GrpcClientId == command.ClientId)
            .SingleOrDefaultAsync(cancellationToken);

        if (existingGateway != null)
        {
            // Removal happens before the new gateway is added, so each client id ends up with one
            // freshly created gateway.
            await gatewayDocumentStore.RemoveAsync(existingGateway, cancellationToken, respectAudit: true);
        }
    }
}
