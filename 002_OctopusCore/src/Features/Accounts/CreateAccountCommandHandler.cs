/*
 * Handles the create-account command by first running the Azure subscription certificate helpers
 * on the incoming details. It then maps the command to a new space account, validates it, stores
 * it and returns a resource built from the stored model. Mapping allocates the id before the slug
 * is worked out. Tenants and environments are looked up through full-permission stores before they
 * are attached to the account. Validation failure throws, so the store's Add is reached only for a
 * model that passes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.Mapping;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Resources.Accounts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Accounts;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.AzureCloudService;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Accounts
{
    internal class CreateAccountCommandHandler :
        IHandleCommand<CreateAccountCommand, CreateAccountResponse>
    {
        readonly ICreateAccountResourceFromAccount accountResourceCreator;
        readonly AccountTypeRegistry accountTypeRegistry;
        readonly ICanonicalTagNameMapper tagNameMapper;
        readonly IDocumentStore<SpaceAccount, string> accountDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;
        readonly IDocumentValidator<SpaceAccount> accountValidator;
        readonly ISlugProvider<SpaceAccount, string> slugProvider;

        public CreateAccountCommandHandler(
            ICreateAccountResourceFromAccount accountResourceCreator,
            AccountTypeRegistry accountTypeRegistry,
            IDocumentStore<SpaceAccount, string> accountDocumentStore,
            ICanonicalTagNameMapper tagNameMapper,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
            IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore,
            IDocumentValidator<SpaceAccount> accountValidator,
            ISlugProvider<SpaceAccount, string> slugProvider)
        {
            this.accountResourceCreator = accountResourceCreator;
            this.accountTypeRegistry = accountTypeRegistry;
            this.accountDocumentStore = accountDocumentStore;
            this.tagNameMapper = tagNameMapper;
            this.environmentDocumentStore = environmentDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.accountValidator = accountValidator;
            this.slugProvider = slugProvider;

        }

        public async Task<CreateAccountResponse> Handle(CreateAccountCommand command, CancellationToken cancellationToken)
        {
            // The certificate helpers act on the raw command details before mapping, because the
            // mapper builds the model from those details and so carries over anything they fill
            // in.
            AzureSubscriptionCertificateHelpers.AssertProvidedCertificateHasPrivateKey(command.Details);
            AzureSubscriptionCertificateHelpers.PopulateCertificateIfNeeded(command.Details, command.Name);

            var model = await MapToNew(command, cancellationToken);

            var validationResult = await accountValidator.ValidateAsync(model, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Throwing here skips Add, although an id has already been allocated during
                // mapping.
                throw new DomainValidationException(validationResult);
            }

            await accountDocumentStore.Add(model, cancellationToken);

            // The resource is built from the same in-memory model that was just added, not from a
            // fresh read.
            var resource = accountResourceCreator.Create(model);

            return new CreateAccountResponse(resource);
        }

        /// <summary>
        /// Builds the account from the command. It uses the allocated id, either the caller's slug
        /// or one derived from the name within the space, and details mapped by the provider for
        /// the account type. The name is trimmed, and the description, tenant context and
        /// environments are applied afterwards.
        /// </summary>
        async Task<SpaceAccount> MapToNew(CreateAccountCommand command, CancellationToken cancellationToken)
        {
            var id = await accountDocumentStore.AllocateId(cancellationToken);
            // A null or empty slug counts as absent; for example, Slug "" with Name "Prod Azure"
            // falls through to DeriveSlugFromName.
            var slug = !string.IsNullOrEmpty(command.Slug)
                ? command.Slug!
                : await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<SpaceAccount>(command.SpaceId), cancellationToken);
            var provider = accountTypeRegistry.GetTypeProviderByType(command.Details.AccountType);
            var accountDetails = provider.Mapper.CreateModel(command.Details, null);
            var account = new SpaceAccount(
                command.SpaceId,
                id.ToAccountId(),
                command.Name.Trim(),
                slug,
                accountDetails);
            account.ChangeDescription(command.Description);
            // The tenant lookup runs before the tenanted deployment context is set, so any
            // exception it raises stops mapping before the account takes those tenants.
            await VerifyTenants(command, cancellationToken);
            // Tenant tags arrive as canonical names and are converted to tag ids; tenant ids are
            // copied into a new collection.
            account.ChangeTenantedDeploymentContext(
                command.TenantedDeploymentParticipation,
                [.. command.TenantIds],
                [.. command.TenantTags.Select(tagNameMapper.GetTagIdFromCanonicalTagName)]
            );
            await ChangeEnvironments(command, account, cancellationToken);

            return account;
        }

        /// <summary>
        /// Fetches every tenant named in the command as a user with all permissions, so the check
        /// does not depend on the caller's own rights. The fetched tenants are discarded, so the
        /// call matters only for what it raises.
        /// </summary>
        async Task VerifyTenants(CreateAccountCommand source, CancellationToken cancellationToken)
        {
            var tenantIds = source.TenantIds.Select(e => e.Value).ToList();
            _ = await tenantDocumentStore.AsUserWithAllPermissions().GetManyAsync(tenantIds, cancellationToken);
        }

        /// <summary>
        /// Follows the same pattern as the tenant check for environments: a full-permission fetch
        /// by id whose result is discarded, then assignment of the ids to the account.
        /// </summary>
        async Task ChangeEnvironments(CreateAccountCommand source, SpaceAccount target, CancellationToken cancellationToken)
        {
            var environmentIds = source.EnvironmentIds.Select(e => e.Value).ToList();
            _ = await environmentDocumentStore.AsUserWithAllPermissions().GetManyAsync(environmentIds, cancellationToken);

            // The command's typed id objects are assigned here, not the string values used for the
            // lookup.
            target.ChangeEnvironmentIds(source.EnvironmentIds);
        }
    }
}
