/*
 * Creates a system-level PlatformHub account from a create command and returns it as an
 * AccountResource. When the Blueprints toggle is off, the request is refused before anything is
 * read or written. Otherwise every contributor that accepts the incoming details validates and
 * adjusts them, and the account is built with a newly allocated id and a slug. Contributors then
 * adjust the built model's details, the validator checks the whole document, and only then is it
 * added to the store. The two contributor passes bracket the build, so the mapper sees the
 * adjusted resource and the validator sees the adjusted model.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Accounts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;
using OctopusDocumentMetadata = Octopus.Core.Model.OctopusDocumentMetadata;

namespace Octopus.Core.Features.Accounts.PlatformHub
{
    class CreatePlatformHubAccountBffCommandHandler : IHandleCommand<CreatePlatformHubAccountBffCommand, CreatePlatformHubAccountBffResponse>
    {
        readonly AccountTypeRegistry accountTypeRegistry;
        readonly IDocumentStore<PlatformHubAccount, string> accountDocumentStore;
        /// <summary>
        /// Enumerated in full in both contributor passes; a contributor takes part only when its
        /// CanContribute accepts the details resource.
        /// </summary>
        readonly IEnumerable<AccountStoreContributor> contributors;
        readonly IDocumentValidator<PlatformHubAccount> accountValidator;
        readonly ISlugProvider<PlatformHubAccount, string> slugProvider;
        readonly IIdAllocator idAllocator;
        readonly BlueprintsFeatureToggle blueprintsFeatureToggle;

        public CreatePlatformHubAccountBffCommandHandler(AccountTypeRegistry accountTypeRegistry,
            IDocumentStore<PlatformHubAccount, string> accountDocumentStore,
            IEnumerable<AccountStoreContributor> contributors,
            IDocumentValidator<PlatformHubAccount> accountValidator,
            ISlugProvider<PlatformHubAccount, string> slugProvider,
            IIdAllocator idAllocator,
            BlueprintsFeatureToggle blueprintsFeatureToggle)
        {
            this.accountTypeRegistry = accountTypeRegistry;
            this.accountDocumentStore = accountDocumentStore;
            this.contributors = contributors;
            this.accountValidator = accountValidator;
            this.slugProvider = slugProvider;
            this.idAllocator = idAllocator;
            this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        }

        public async Task<CreatePlatformHubAccountBffResponse> Handle(CreatePlatformHubAccountBffCommand command, CancellationToken cancellationToken)
        {
            // A disabled toggle is reported as a not-found error naming the toggle.
            if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Blueprints toggle");
            }
            
            // Runs before mapping because contributors may rewrite the resource the mapper reads;
            // the first invalid result throws a DomainException and stops the create with nothing
            // stored.
            ValidateAndContributeToDetails(command.Details, command.Name);

            var model = await MapToNew(command, cancellationToken);
            // Applied after the model exists and before validation, so the validator judges the
            // contributor-adjusted details.
            ContributeToModel(model, command.Details, command.Name);

            var validationResult = await accountValidator.ValidateAsync(model, cancellationToken);
            if (!validationResult.IsValid)
                throw new ValidationException(validationResult);

            // Reached only when validation passed; a ValidationException above leaves the store
            // untouched.
            await accountDocumentStore.Add(model, cancellationToken);

            // Metadata is read from the model after Add, so LastModifiedBy and LastModifiedOn
            // reflect whatever the store set on it.
            return new CreatePlatformHubAccountBffResponse(MapToResource(model));
        }

        async Task<PlatformHubAccount> MapToNew(CreatePlatformHubAccountBffCommand command, CancellationToken cancellationToken)
        {
            // The id is allocated against the general Account document type and cast to AccountId.
            var id = (AccountId) await idAllocator.AllocateIdAsync(typeof(Core.Model.Accounts.Account), typeof(AccountId), cancellationToken);
            // A supplied slug is used as given; when it is null, one is derived from the untrimmed
            // command name in system scope.
            var slug = command.Slug ?? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSystem<PlatformHubAccount>(), cancellationToken);
            // The name is trimmed but the slug is not. The description is trimmed and must be
            // shorter than 10 * 1024 = 10240 characters.
            // The mapper is chosen by the details' account type; the type must be registered with
            // the registry.
            var mapper = accountTypeRegistry.GetTypeProviderByType(command.Details.AccountType).Mapper;
            // Passing null as the existing details tells the mapper it is building details for an
            // account that has none yet.
            var account = new PlatformHubAccount(id, command.Name.Trim(), slug!, mapper.CreateModel(command.Details, null));
            account.ChangeDescription(command.Description.TrimAndVerifyLengthLessThan(10 * 1024));

            return account;
        }

        /// <summary>
        /// SpaceId is fixed to the system space id for every account; the details are mapped by the
        /// mapper registered for the stored details' account type.
        /// </summary>
        public AccountResource MapToResource(PlatformHubAccount source)
        {
            var documentMetadata = source.GetMetadata();
            var accountResource = new AccountResource
            {
                Id = source.Id,
                Name = source.Name,
                Description = source.Description,
                SpaceId = SpaceIdExtensionMethods.ToSpaceId("system"),
                Slug = source.Slug,
                LastModifiedBy = documentMetadata.LastModifiedBy,
                LastModifiedOn = documentMetadata.LastModifiedOn
            };
            var mapper = accountTypeRegistry.GetTypeProviderByType(source.Details.AccountType).Mapper;
            accountResource.Details = mapper.MapToResource(source.Details);
            return accountResource;
        }

        /// <summary>
        /// For each accepting contributor, validation comes before modification, so a contributor
        /// never modifies a resource it rejected.
        /// </summary>
        protected void ValidateAndContributeToDetails(AccountDetailsResource resource, string accountName)
        {
            foreach (var contributor in contributors)
            {
                if (!contributor.CanContribute(resource)) continue;

                var result = contributor.ValidateResource(resource);
                if (!result.IsValid) throw new DomainException(result.ErrorMessage);

                contributor.ModifyResource(resource, accountName);
            }
        }

        /// <summary>
        /// No validation happens in this pass; each accepting contributor changes model.Details in
        /// place, given the resource and name.
        /// </summary>
        protected void ContributeToModel(PlatformHubAccount model, AccountDetailsResource resource, string resourceName)
        {
            foreach (var contributor in contributors)
            {
                if (contributor.CanContribute(resource))
                {
                    contributor.ModifyModel(resource, model.Details, resourceName);
                }
            }
        }
    }
}
