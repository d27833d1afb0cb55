/*
 * Declares a request for every PlatformHub account and its response, and handles it. The handler
 * refuses when the Blueprints toggle is off. Otherwise it reads all stored accounts through a
 * read-only store and maps each to an AccountResource. Every resource gets the system space id,
 * and its details are produced by the mapper registered for that account's type.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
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
using CalvaDor.MessageContracts.Features.Spaces;
using OctopusDocumentMetadata = Octopus.Core.Model.OctopusDocumentMetadata;

namespace Octopus.Core.Features.Accounts.PlatformHub.MessageContracts
{
    /// <summary>
    /// Has no members; the request always means all accounts.
    /// </summary>
    public class GetAllPlatformHubAccountsBffRequest : IRequest<GetAllPlatformHubAccountsBffRequest, GetAllPlatformHubAccountsBffResponse>
    {
    }

    public class GetAllPlatformHubAccountsBffResponse : IResponse
    {
        protected GetAllPlatformHubAccountsBffResponse() { }

        public GetAllPlatformHubAccountsBffResponse(AccountResource[] accounts)
        {
            Accounts = accounts;
        }

        [Required]
        public AccountResource[] Accounts { get; set; } = System.Array.Empty<AccountResource>();
    }
}

namespace Octopus.Core.Features.Accounts.PlatformHub
{
    /// <summary>
    /// Depends only on a read-only store, so it cannot change accounts.
    /// </summary>
    public class GetAllPlatformHubAccountsBffRequestHandler : IHandleRequest<GetAllPlatformHubAccountsBffRequest, GetAllPlatformHubAccountsBffResponse>
    {
        readonly IReadOnlyDocumentStore<PlatformHubAccount, string> accountDocumentStore;
        readonly AccountTypeRegistry accountTypeRegistry;
        readonly BlueprintsFeatureToggle blueprintsFeatureToggle;

        public GetAllPlatformHubAccountsBffRequestHandler(
            IReadOnlyDocumentStore<PlatformHubAccount, string> accountDocumentStore,
            AccountTypeRegistry accountTypeRegistry,
            BlueprintsFeatureToggle blueprintsFeatureToggle)
        {
            this.accountDocumentStore = accountDocumentStore;
            this.accountTypeRegistry = accountTypeRegistry;
            this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        }

        public async Task<GetAllPlatformHubAccountsBffResponse> Handle(GetAllPlatformHubAccountsBffRequest request, CancellationToken cancellationToken)
        {
            // With the toggle off, nothing is queried and a not-found error naming the toggle is
            // thrown.
            if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Blueprints toggle");
            }
            
            // The whole query is materialised into a list before mapping, with no filter or
            // paging, so the response holds every stored account in the order the query yields
            // them; an empty store gives an empty array.
            return new GetAllPlatformHubAccountsBffResponse((await accountDocumentStore.Query().ToListAsync(cancellationToken)).Select(MapToResource).ToArray());
        }

        /// <summary>
        /// Identical in shape to the mapping in the create, modify and get-by-id handlers; a change
        /// to the resource layout has to be made in each.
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
            // The account type recorded on the stored details selects the mapper, so each stored
            // type must be registered with the registry for mapping to succeed.
            var mapper = accountTypeRegistry.GetTypeProviderByType(source.Details.AccountType).Mapper;
            accountResource.Details = mapper.MapToResource(source.Details);
            return accountResource;
        }
    }
}
