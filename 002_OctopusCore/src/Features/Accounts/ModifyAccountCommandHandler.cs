/*
 * Updates an existing space account from a modify command and saves it. Handle loads and changes
 * the stored account through MapToExisting, checks the result against the machines that use the
 * account, validates it, saves it, and builds the response from the saved model. MapToExisting
 * calls VerifyTenants and ChangeEnvironments, which look up the referenced tenants and
 * environments with all permissions. Every change stays in memory until Update, so any exception
 * before that point leaves the stored account unchanged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.Core.Accounts;
using Octopus.Core.Features.Accounts.Mapping;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.AzureCloudService;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Accounts
{
    internal class ModifyAccountCommandHandler :
        IHandleCommand<ModifyAccountCommand, ModifyAccountResponse>
    {
        readonly ICreateAccountResourceFromAccount resourceCreator;
        private readonly AccountTypeRegistry accountTypeRegistry;
        /// <summary>
        /// This is the only writable store. It is used both to load the account and to save it.
        /// </summary>
        private readonly IDocumentStore<SpaceAccount, string> accountDocumentStore;
        private readonly ICanonicalTagNameMapper tagNameMapper;
        /// <summary>
        /// Used only by the machine check, which needs every deployment target in the space.
        /// </summary>
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
        private readonly IReadOnlyDocumentStore<Octopus.Core.Model.Tenants.Tenant, string> tenantDocumentStore;
        private readonly IDocumentValidator<SpaceAccount> accountValidator;
        private readonly IEndpointService endpointService;
        private readonly ISlugProvider<SpaceAccount, string> slugProvider;

        public ModifyAccountCommandHandler(
            ICreateAccountResourceFromAccount resourceCreator,
            AccountTypeRegistry accountTypeRegistry,
            IDocumentStore<SpaceAccount, string> accountDocumentStore,
            ICanonicalTagNameMapper tagNameMapper,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IEndpointService endpointService, IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
            IReadOnlyDocumentStore<Octopus.Core.Model.Tenants.Tenant, string> tenantDocumentStore,
            IDocumentValidator<SpaceAccount> accountValidator, ISlugProvider<SpaceAccount, string> slugProvider)
        {
            this.resourceCreator = resourceCreator;
            this.accountTypeRegistry = accountTypeRegistry;
            this.accountDocumentStore = accountDocumentStore;
            this.tagNameMapper = tagNameMapper;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.accountValidator = accountValidator;
            this.endpointService = endpointService;
            this.slugProvider = slugProvider;
        }

        public async Task<ModifyAccountResponse> Handle(ModifyAccountCommand command, CancellationToken cancellationToken)
        {
            // The certificate helpers work on the incoming details before the stored account is
            // loaded. The second helper also receives the new account name.
            AzureSubscriptionCertificateHelpers.AssertProvidedCertificateHasPrivateKey(command.Details);
            AzureSubscriptionCertificateHelpers.PopulateCertificateIfNeeded(command.Details, command.Name);

            var model = await MapToExisting(command, cancellationToken);
            // This must run after mapping because it reads the account's updated environment list.
            // A conflict throws before validation or saving.
            EnsureAccountIsVisibleToReferencingMachines(model);

            // Validation sees the fully mapped model. A failure throws before Update, so nothing
            // is written.
            var validationResult = await accountValidator.ValidateAsync(model, cancellationToken);
            if (!validationResult.IsValid)
                throw new DomainValidationException(validationResult);

            await accountDocumentStore.Update(model, cancellationToken);

            return new ModifyAccountResponse(resourceCreator.Create(model));
        }

        public async Task<SpaceAccount> MapToExisting(ModifyAccountCommand command, CancellationToken cancellationToken)
        {
            var account = await accountDocumentStore.GetAsync(command.AccountId.Value, cancellationToken);

            account.ChangeName(command.Name);
            account.ChangeDescription(command.Description);

            // Runs after the name and description change but before the tenant settings are
            // applied.
            await VerifyTenants(command, cancellationToken);

            // Tenant tags arrive as canonical names. Each one is mapped to a tag id before being
            // stored with the tenant ids and the participation mode.
            account.ChangeTenantedDeploymentContext(command.TenantedDeploymentParticipation, command.TenantIds.ToArray(), command.TenantTags.Select(tagNameMapper.GetTagIdFromCanonicalTagName).ToArray());

            // A non-empty slug from the command wins. A null or empty slug makes the provider
            // return the account's existing slug or a new one, unique within the account's space.
            var slug = !string.IsNullOrEmpty(command.Slug) ? command.Slug : await slugProvider.GetExistingOrNewSlug(account, SlugScoping.ForSpace<SpaceAccount>(account.SpaceId), cancellationToken);
            account.ChangeSlug(slug);

            await ChangeEnvironments(command, account, cancellationToken);

            // The type provider is chosen by the command's account type. Its mapper gets both the
            // new details and the current stored details, so it can build the new model from both.
            var accountDetails = accountTypeRegistry.GetTypeProviderByType(command.Details.AccountType).Mapper.CreateModel(command.Details, account.Details);
            account.ChangeAccountDetails(accountDetails);

            return account;
        }

        private async Task VerifyTenants(ModifyAccountCommand source, CancellationToken cancellationToken)
        {
            // A null or empty tenant list skips the lookup.
            if (source.TenantIds.IsNullOrEmpty())
            {
                return;
            }

            var existingTenantIds = source.TenantIds.Select(e => e.Value).ToList();
            // The loaded tenants are discarded. Only the lookup itself is needed here.
            _ = await tenantDocumentStore.AsUserWithAllPermissions().GetManyAsync(existingTenantIds, cancellationToken);
        }

        private async Task ChangeEnvironments(ModifyAccountCommand source, SpaceAccount target, CancellationToken cancellationToken)
        {
            // A null or empty list clears the account's environments instead of keeping the old
            // ones. This also makes the machine check return early.
            if (source.EnvironmentIds.IsNullOrEmpty())
            {
                target.ChangeEnvironmentIds(Array.Empty<DeploymentEnvironmentId>());
                return;
            }

            var existingEnvironmentIds = source.EnvironmentIds.Select(e => e.Value).ToList();
            // The environments are looked up and the result is discarded. The ids from the command
            // are then assigned unchanged.
            _ = await environmentDocumentStore.AsUserWithAllPermissions().GetManyAsync(existingEnvironmentIds, cancellationToken);

            target.ChangeEnvironmentIds(source.EnvironmentIds);
        }

        /// <summary>
        /// Ensures any machines referencing an account are visible to all environments listed on the account.
        /// This prevents an account from failing deployments due to a missing account.
        /// </summary>
        protected void EnsureAccountIsVisibleToReferencingMachines(SpaceAccount model)
        {
            // An account with no environments puts no limit on which machines may use it.
            if (!model.EnvironmentIds.Any())
                return;

            // Every deployment target is loaded into memory before filtering. Only machines whose
            // endpoint reports account ids that include this account's id are kept.
            var machinesReferencingTheAccount = deploymentTargetDocumentStore.AsUserWithAllPermissions()
                .Query()
                .ToList()
                .Where(
                    m =>
                        endpointService.TryGetAccountIds(m.Endpoint, out var ids) &&
                        ids.Contains(model.Id))
                .ToList();

            // A machine conflicts when any of its environments is missing from the account's list.
            // For example, a machine in {Dev, Prod} with an account limited to {Dev} leaves {Prod}
            // after Except, so it is reported.
            var referenceThatDoesNotHaveAnEnvironmentInTheUpdatedAccount = machinesReferencingTheAccount
                .FirstOrDefault(reference => reference.EnvironmentIds.Except(model.EnvironmentIds).Any());

            // Only the first conflicting machine is named in the message, even if several
            // conflict.
            if (referenceThatDoesNotHaveAnEnvironmentInTheUpdatedAccount != null)
                throw new DomainException("The account is used by machines outside the specified environments, for example '" + referenceThatDoesNotHaveAnEnvironmentInTheUpdatedAccount.Name + "'; either move the affected machines, or include their environments in the set permitted for the account.");
        }
    }
}
