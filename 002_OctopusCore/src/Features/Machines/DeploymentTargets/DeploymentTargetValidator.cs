/*
 * Validates a deployment target before it is stored and throws on the first rule it breaks. The
 * rules cover a deprecated Azure cloud service type, the target's own model, the accounts on its
 * endpoint, each endpoint validator, the listening Tentacle URI, the Tentacle thumbprint, the
 * proxy and the endpoint's certificates. The endpoint service supplies the account and certificate
 * ids for an endpoint. The document stores load accounts, tenants, certificates and proxies.
 * Tenant rules for accounts and certificates both go through TenantedDeployment.AppliesToTenant
 * with the shared tag tester factory.
 */
using System.Text.RegularExpressions;
using Autofac;
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deprecations;
using Octopus.Core.Features.Deprecations.AzureCloudServiceDeprecation;
using Octopus.Core.Features.Machines.Discovery;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Util;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.AzureCloudService.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public partial class DeploymentTargetValidator
    {
        readonly IDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly IDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IDocumentStore<Certificate, string> certificateDocumentStore;
        readonly IEndpointService endpointService;
        readonly IAccountTypeRetriever retriever;
        /// <summary>
        /// Built once in the constructor and shared by every call. It holds the step package
        /// validator followed by one validator per registered target type provider.
        /// </summary>
        readonly List<IValidator> endpointValidators = new();
        readonly TagTesterFactory tagTesterFactory;
        readonly IDeploymentTargetTypeRegistry registry;
        readonly IValidator<DeploymentTarget> deploymentTargetValidator;
        readonly IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore;
        readonly IDeprecation<AzureCloudServiceDeprecationContext> azureCloudServiceDeprecation;

        public DeploymentTargetValidator(
            IDocumentStore<SpaceAccount, string> accountDocumentStore,
            IDocumentStore<Tenant, string> tenantDocumentStore,
            IDocumentStore<Certificate, string> certificateDocumentStore,
            IEndpointService endpointService,
            IAccountTypeRetriever retriever,
            IDeploymentTargetTypeRegistry registry,
            TagTesterFactory tagTesterFactory,
            StepPackageEndpointValidator stepPackageEndpointValidator,
            IValidator<DeploymentTarget> deploymentTargetValidator,
            IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore,
            IDeprecation<AzureCloudServiceDeprecationContext> azureCloudServiceDeprecation)
        {
            this.endpointService = endpointService;
            this.retriever = retriever;
            this.registry = registry;
            this.tagTesterFactory = tagTesterFactory;
            this.deploymentTargetValidator = deploymentTargetValidator;
            this.proxyDocumentStore = proxyDocumentStore;
            this.azureCloudServiceDeprecation = azureCloudServiceDeprecation;
            this.accountDocumentStore = accountDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.certificateDocumentStore = certificateDocumentStore;
            this.endpointValidators.Add(stepPackageEndpointValidator);
            // Type providers are read from the registry only here, so a provider registered after
            // construction is never validated.
            foreach (var item in registry.GetAllTypeProviders())
            {
                this.endpointValidators.Add(item.Validator);
            }
        }

        public async Task Validate(DeploymentTarget deploymentTarget, CancellationToken cancellationToken)
        {
            // Each step throws on failure, so the first failing step stops the rest. The
            // deprecation check runs before any store lookup, and the model check runs before any
            // step that reads the endpoint in depth.
            CheckForDeprecation(deploymentTarget);
            await ValidateModel(deploymentTarget, cancellationToken);
            await AccountsMustBeAccessible(deploymentTarget, cancellationToken);
            ValidateEndpointModels(deploymentTarget);
            PassiveTentacleUriMustBeHttps(deploymentTarget);
            TentacleThumbprintMustBeValid(deploymentTarget);
            await EndpointProxyMustExist(deploymentTarget, cancellationToken);
            await CertificateMustBeAccessibleByTenant(deploymentTarget, cancellationToken);
        }

        async Task ValidateModel(DeploymentTarget deploymentTarget, CancellationToken cancellationToken)
        {
            var validationResult = await deploymentTargetValidator.ValidateAsync(deploymentTarget, cancellationToken);
            // All model failures are wrapped in one DomainValidationException rather than thrown
            // one at a time.
            if (!validationResult.IsValid) throw new DomainValidationException(validationResult);
        }

        static void TentacleThumbprintMustBeValid(DeploymentTarget deploymentTarget)
        {
            if (deploymentTarget.Endpoint is not TentacleEndpoint endpoint) return;

            // A null or empty thumbprint is accepted. Otherwise every character must be a hex
            // digit in either case, so "ab12CD" passes and "ab:12" throws.
            if (!string.IsNullOrEmpty(endpoint.Thumbprint) && !Regex.IsMatch(endpoint.Thumbprint, "^[A-Fa-f0-9]+$")) throw new DomainException("Thumbprints must only contain letters A to F and numbers.");
        }

        static void PassiveTentacleUriMustBeHttps(DeploymentTarget deploymentTarget)
        {
            if (deploymentTarget.Endpoint is not ListeningTentacleEndpoint endpoint) return;

            if (endpoint.Uri == null || !endpoint.Uri.IsAbsoluteUri || endpoint.Uri.Scheme.ToLower() != "https") throw new DomainException("An HTTPS address must be supplied for the machines URI");
        }

        void ValidateEndpointModels(DeploymentTarget instance)
        {
            // The account type validators are added to a local copy of the shared endpointValidators
            // list, so each call only runs the account validators for its own target.
            var validators = new List<IValidator>(endpointValidators);
            if (endpointService.TryGetAccountIds(instance.Endpoint, out var accountIds))
            {
                foreach (var accountId in accountIds)
                {
                    validators.Add(new AccountTypeValidator(retriever, registry, accountId));
                }
            }

            // Only validators that accept the endpoint's runtime type run. Their errors are
            // gathered into one list, so the caller sees every endpoint error together.
            var results = validators
                .Where(v => v.CanValidateInstancesOfType(instance.Endpoint.GetType()))
                .SelectMany(x => x.Validate(new ValidationContext<object>(instance.Endpoint)).Errors)
                .ToList();

            if (results.Any()) throw new DomainValidationException(new ValidationResult(results));
        }

        async Task CertificateMustBeAccessibleByTenant(DeploymentTarget model, CancellationToken cancellationToken)
        {
            var certificateIds = GetAllCertificatesForEndpoint(model.Endpoint);
            // An endpoint with no client or server certificates skips both store queries.
            if (certificateIds.None())
                return;

            var certificates = await certificateDocumentStore.TryGetManyAsync(certificateIds, cancellationToken);
            // Only the tenants attached to the target are loaded, so tenants outside the target
            // are never checked against a certificate.
            var tenantIds = model.TenantIds.Select(x => x.Value).ToList();
            var tenants = await tenantDocumentStore.Query().AsNoTracking().Where(t => tenantIds.Contains(t.Id)).ToListAsync(cancellationToken);
            var errorMessages = new List<string>();
            // A certificate with no tenant ids is skipped, so it is open to every tenant.
            foreach (var certificate in certificates.Where(c => c.TenantIds.Any()))
            {
                var offendingTenants = tenants.Where(t => !TenantedDeployment.AppliesToTenant(certificate, t, tagTesterFactory)).ToList();
                if (offendingTenants.Any())
                {
                    // Tenant names come out quoted and comma separated, and "is" or "are" follows
                    // the count. With two offending tenants A and B, the message reads "'A', 'B'
                    // are not authorized…".
                    var tenantString = offendingTenants.Select(a => a.Name).ToSingleQuotedCommaSeperated();
                    var isOrAre = offendingTenants.Count == 1 ? "is" : "are";

                    errorMessages.Add($"{tenantString} {isOrAre} not authorized to use the {certificate.Name} certificate. Either authorize {tenantString} to use this certificate, or create a new certificate for {tenantString} to use.");
                }
            }

            // Unlike the account check, every certificate is checked first. All messages are then
            // joined with spaces into a single exception.
            if (errorMessages.Any()) throw new DomainException(string.Join(' ', errorMessages));
        }

        IReadOnlyCollection<string> GetAllCertificatesForEndpoint(Endpoint endpoint)
        {
            var certificates = new List<string>();

            if (endpointService.TryGetClientCertificates(endpoint, out var clientCertificateIds) &&
                clientCertificateIds.Any())
                certificates.AddRange(clientCertificateIds);

            if (endpointService.TryGetServerCertificates(endpoint, out var serverCertificateIds) &&
                serverCertificateIds.Any())
                certificates.AddRange(serverCertificateIds);

            // Client and server ids are merged and duplicates removed. Client [c1] with server
            // [c1, c2] gives [c1, c2], so c1 is loaded and checked once.
            return certificates.Distinct().ToList();
        }

        private async Task AccountsMustBeAccessible(DeploymentTarget deploymentTarget, CancellationToken cancellationToken)
        {
            // An endpoint type that carries no accounts skips this check entirely.
            if (!endpointService.TryGetAccountIds(deploymentTarget.Endpoint, out var accountIds))
                return;

            foreach (var accountId in accountIds)
            {
                // Accounts are checked one at a time in the order the endpoint service returns
                // them. The first account that fails stops the loop.
                var account = await accountDocumentStore.GetAsync(accountId, cancellationToken);
                AccountMustBeAccessible(deploymentTarget, account);
                await AccountMustBeAccessibleByTenant(deploymentTarget, account, cancellationToken);
            }
        }

        static void AccountMustBeAccessible(DeploymentTarget deploymentTarget, SpaceAccount spaceAccount)
        {
            // An account with no environment ids is open to every environment.
            if (spaceAccount.EnvironmentIds.Count == 0)
                return;

            // The target's environments must be a subset of the account's. With account
            // environments [e1, e2], target [e1] passes and target [e1, e3] throws. A target with
            // no environments always passes.
            if (deploymentTarget.EnvironmentIds.All(spaceAccount.EnvironmentIds.Contains))
                return;

            throw new DomainException("The account applied to this endpoint is not available in all of the environments targeted by the machine.");
        }

        async Task AccountMustBeAccessibleByTenant(DeploymentTarget command, SpaceAccount spaceAccount, CancellationToken cancellationToken)
        {
            // An account with no tenant ids is open to every tenant.
            if (spaceAccount.TenantIds.None())
                return;

            var tenantIds = command.TenantIds.Select(x => x.Value).ToList();
            // The target's tenants are queried again for each tenant-restricted account. Nothing
            // is cached between accounts.
            var tenants = await tenantDocumentStore.Query().AsNoTracking().Where(t => tenantIds.Contains(t.Id)).ToListAsync(cancellationToken);
            var offendingTenants = tenants.Where(t => !TenantedDeployment.AppliesToTenant(spaceAccount, t, tagTesterFactory)).ToList();

            if (offendingTenants.Any())
            {
                var tenantString = offendingTenants.Select(a => a.Name).ToSingleQuotedCommaSeperated();
                var isOrAre = offendingTenants.Count == 1 ? "is" : "are";

                throw new DomainException($"{tenantString} {isOrAre} not authorized to use the {spaceAccount.Name} account. Either authorize {tenantString} to use this account, or create a new account for {tenantString} to use.");
            }
        }

        async Task EndpointProxyMustExist(DeploymentTarget command, CancellationToken cancellationToken)
        {
            if (command.Endpoint is IEndpointWithProxy endpointWithProxy)
            {
                // A null or empty proxy id means the endpoint connects without a proxy, so nothing
                // is looked up.
                if (endpointWithProxy.ProxyId.IsNullOrEmpty()) return;
                // The loaded proxy is not used, so the lookup itself is the check. It runs as a
                // user with all permissions.
                await proxyDocumentStore.AsUserWithAllPermissions().GetAsync(endpointWithProxy.ProxyId, cancellationToken);
            }
        }

        void CheckForDeprecation(DeploymentTarget target)
        {
            // Both conditions must hold. An Azure cloud service target is rejected only while the
            // deprecation reports IsDeprecated.
            if (target.Endpoint.DeploymentTargetType == AzureCloudServiceEndpoint.AzureCloudServiceDeploymentTargetType &&
                azureCloudServiceDeprecation.IsDeprecated)
            {
                // The deprecation message is attached to the "Deployment Target" property name, so
                // it surfaces as a validation error rather than a plain domain error.
                throw new DomainValidationException(new ValidationResult
                {
                    Errors = { new ValidationFailure("Deployment Target", azureCloudServiceDeprecation.Message) }
                });
            }
        }
    }
}
