/*
 * Updates an existing system-level PlatformHub account from a modify command and returns it as an
 * AccountResource. When the Blueprints toggle is off, the request is refused before anything is
 * read. Otherwise contributors validate and adjust the incoming details, the stored account is
 * loaded and its name, description, slug and details are replaced. Contributors then adjust the
 * model's details, the validator checks the whole document, and only a valid document is written
 * back with Update. The steps run in the same order as in the create handler, but the account is
 * loaded instead of built and the mapper receives the current details.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Accounts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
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
    class ModifyPlatformHubAccountBffCommandHandler : IHandleCommand<ModifyPlatformHubAccountBffCommand, ModifyPlatformHubAccountBffResponse>
    {
        readonly AccountTypeRegistry accountTypeRegistry;
        readonly IDocumentStore<PlatformHubAccount, string> accountDocumentStore;
        /// <summary>
        /// Consulted in enumeration order in both passes; only contributors whose CanContribute
        /// accepts the details resource act.
        /// </summary>
        readonly IEnumerable<AccountStoreContributor> contributors;
        readonly IDocumentValidator<PlatformHubAccount> accountValidator;
        readonly ISlugProvider<PlatformHubAccount, string> slugProvider;
        readonly BlueprintsFeatureToggle blueprintsFeatureToggle;

        public ModifyPlatformHubAccountBffCommandHandler(AccountTypeRegistry accountTypeRegistry,
            IDocumentStore<PlatformHubAccount, string> accountDocumentStore,
            IEnumerable<AccountStoreContributor> contributors,
            IDocumentValidator<PlatformHubAccount> accountValidator,
            ISlugProvider<PlatformHubAccount, string> slugProvider,
            BlueprintsFeatureToggle blueprintsFeatureToggle)
        {
            this.accountTypeRegistry = accountTypeRegistry;
            this.accountDocumentStore = accountDocumentStore;
            this.contributors = contributors;
            this.accountValidator = accountValidator;
            this.slugProvider = slugProvider;
            this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        }

        public async Task<ModifyPlatformHubAccountBffResponse> Handle(ModifyPlatformHubAccountBffCommand command, CancellationToken cancellationToken)
        {
            if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
            {
                // A disabled toggle is reported as a not-found error naming the toggle.
                throw new EntityNotFoundException("Blueprints toggle");
            }

            
            // Must run before MapToExisting so the mapper reads the contributor-adjusted resource;
            // the first rejection throws a DomainException before the account is loaded.
            ValidateAndContributeToDetails(command.Details, command.Name);
                
            var model = await MapToExisting(command, cancellationToken);
            // Runs after the new details are on the model and before validation, so the validator
            // judges the adjusted details.
            ContributeToModel(model, command.Details, command.Name);

            var validationResult = await accountValidator.ValidateAsync(model, cancellationToken);
            if (!validationResult.IsValid)
                throw new ValidationException(validationResult);

            // Reached only when validation passed; a ValidationException above means Update is
            // never called.
            await accountDocumentStore.Update(model, cancellationToken);

            return new ModifyPlatformHubAccountBffResponse(MapToResource(model));
        }

        /// <summary>
        /// Loads the stored account and overwrites its fields from the command, returning the same
        /// changed instance.
        /// </summary>
        public async Task<PlatformHubAccount> MapToExisting(ModifyPlatformHubAccountBffCommand command, CancellationToken cancellationToken)
        {
            var account = await accountDocumentStore.GetAsync(command.AccountId.Value, cancellationToken);

            // The name is applied exactly as sent; unlike create, it is not trimmed here.
            account.ChangeName(command.Name);
            account.ChangeDescription(command.Description.TrimAndVerifyLengthLessThan(10 * 1024));
            // A supplied slug replaces the current one; when it is null, the provider is asked for
            // the account's existing slug or a new one in system scope.
            var slug = command.Slug ?? await slugProvider.GetExistingOrNewSlug(account, SlugScoping.ForSystem<PlatformHubAccount>(), cancellationToken);
            account.ChangeSlug(slug);
            
            // The mapper is chosen by the command's account type, not by the stored one, so a
            // command can supply details of a different type than the account had.
            var mapper = accountTypeRegistry.GetTypeProviderByType(command.Details.AccountType).Mapper;
            // The current details are passed as the existing value, where create passes null, so
            // the mapper can build the new details from both.
            account.ChangeAccountDetails(mapper.CreateModel(command.Details, account.Details));

            return account;
        }
        

        /// <summary>
        /// Metadata is read from the model after Update, so the modification fields reflect what
        /// the store set.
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
        /// For each accepting contributor, validation precedes modification; a failure throws
        /// before later contributors run.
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
        /// Performs no validation; each accepting contributor changes model.Details in place, given
        /// the resource and name.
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
