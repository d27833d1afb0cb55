/*
 * Declares a request for one PlatformHub account by id and its response, and handles it. The
 * handler refuses when the Blueprints toggle is off. Otherwise it loads the account by the raw id
 * string from a read-only store and maps it to an AccountResource. The resource gets the system
 * space id, and its details come from the mapper registered for the account's type.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Accounts;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.Accounts;
using CalvaDor.MessageContracts.Features.Spaces;
using OctopusDocumentMetadata = Octopus.Core.Model.OctopusDocumentMetadata;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts
{
    /// <summary>
    /// Identifies the account only through its AccountId; the protected constructor leaves Id null
    /// until it is set.
    /// </summary>
    public class GetPlatformHubAccountByIdBffRequest : IRequest<GetPlatformHubAccountByIdBffRequest, GetPlatformHubAccountByIdBffResponse>
    {
        protected GetPlatformHubAccountByIdBffRequest() { }

        public GetPlatformHubAccountByIdBffRequest(AccountId id)
        {
            Id = id;
        }

        [Required]
        public AccountId Id { get; set; } = null!;
    }

    /// <summary>
    /// Wraps exactly one AccountResource, never a list.
    /// </summary>
    public class GetPlatformHubAccountByIdBffResponse : IResponse
    {
        protected GetPlatformHubAccountByIdBffResponse() { }

        public GetPlatformHubAccountByIdBffResponse(AccountResource account)
        {
            Account = account;
        }

        [Required]
        public AccountResource Account { get; set; } = null!;
    }
}

namespace Octopus.Core.Features.Accounts.PlatformHub
{
    /// <summary>
    /// Depends only on a read-only store, so it cannot change the account it reads.
    /// </summary>
    public class GetPlatformHubAccountByIdBffRequestHandler : IHandleRequest<GetPlatformHubAccountByIdBffRequest, GetPlatformHubAccountByIdBffResponse>
    {
        readonly IReadOnlyDocumentStore<PlatformHubAccount, string> accountDocumentStore;
        readonly AccountTypeRegistry accountTypeRegistry;
        readonly BlueprintsFeatureToggle blueprintsFeatureToggle;

        public GetPlatformHubAccountByIdBffRequestHandler(
            IReadOnlyDocumentStore<PlatformHubAccount, string> accountDocumentStore,
            AccountTypeRegistry accountTypeRegistry,
            BlueprintsFeatureToggle blueprintsFeatureToggle)
        {
            this.accountDocumentStore = accountDocumentStore;
            this.accountTypeRegistry = accountTypeRegistry;
            this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        }

        public async Task<GetPlatformHubAccountByIdBffResponse> Handle(GetPlatformHubAccountByIdBffRequest request, CancellationToken cancellationToken)
        {
            // With the toggle off, the store is not read and a not-found error naming the toggle
            // is thrown.
            if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Blueprints toggle");
            }
            
            // The lookup key is the string inside the AccountId, and the store's GetAsync decides
            // what an unknown id produces.
            var account = await accountDocumentStore.GetAsync(request.Id.Value, cancellationToken);
            return new GetPlatformHubAccountByIdBffResponse(MapToResource(account));
        }

        /// <summary>
        /// Sets SpaceId to the system space id whatever the account, and copies modification
        /// metadata from the document.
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
            // The mapper comes from the stored details' account type, not from anything in the
            // request.
            var mapper = accountTypeRegistry.GetTypeProviderByType(source.Details.AccountType).Mapper;
            accountResource.Details = mapper.MapToResource(source.Details);
            return accountResource;
        }
    }
}
