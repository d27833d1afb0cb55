/*
 * Maps space accounts and platform hub accounts to their API resources. Both overloads share
 * CreateDetails, which takes the provider registered for the account type and uses its mapper to
 * build the details resource. Only the space overload resolves tenant tag ids to canonical names,
 * copies modification metadata and builds links. Those links are self, then any links the account
 * details contribute, then Usages.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Accounts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Accounts.MessageContracts;
using Octopus.Core.Features.Accounts.PlatformHub.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Accounts;

namespace Octopus.Core.Features.Accounts.Mapping;

public interface ICreateAccountResourceFromAccount
{
    AccountResource Create(SpaceAccount source);
    PlatformHubAccountResource Create(PlatformHubAccount account);
}

class CreateAccountResourceFromAccount(
    AccountTypeRegistry accountTypeRegistry,
    ICanonicalTagNameMapper tagNameMapper) : ICreateAccountResourceFromAccount
{
    public AccountResource Create(SpaceAccount source)
    {
        var metadata = source.GetMetadata();
        // A tag id that the mapper cannot resolve comes back as null and is dropped by
        // WhereNotNull, so it never appears in the resource. LastModifiedBy and LastModifiedOn
        // come from the account's metadata.
        var accountResource = new AccountResource
        {
            Id = source.Id,
            Name = source.Name,
            Description = source.Description,
            Details = CreateDetails(source.Details),
            EnvironmentIds = source.EnvironmentIds.ToReferenceCollection(),

            TenantedDeploymentParticipation = source.TenantedDeploymentParticipation,
            TenantIds = source.TenantIds.ToReferenceCollection(),
            TenantTags = source
                .TenantTags
                .Select(t => tagNameMapper.GetCanonicalTagNameFromTagId(t))
                .WhereNotNull()
                .ToReferenceCollection(),

            SpaceId = source.SpaceId,
            Slug = source.Slug,
            LastModifiedBy = metadata.LastModifiedBy,
            LastModifiedOn = metadata.LastModifiedOn
        };

        // Every link is built from this space-scoped route set and filled in with the account id.
        var routes = Route.Api.ForSpace(source.SpaceId).Accounts;

        // LinkCollection.Self creates a new collection, so it must run before the Add calls below
        // or their links would be lost.
        accountResource.Links = LinkCollection.Self(UrlTemplate.Resolve(routes.Get, new { id = source.Id }));

        // Each details type can contribute extra named links, which are resolved against named
        // routes in the same account route set.
        foreach (var (link, routeName) in source.Details.ContributeResourceLinks())
        {
            accountResource.Links.Add(link, UrlTemplate.ResolvePartial(routes.Route(routeName), new { id = source.Id }));
        }

        accountResource.Links.Add("Usages", UrlTemplate.Resolve(routes.Usages, new { id = source.Id }));
            
        return accountResource;
    }

    /// <summary>
    /// The platform hub resource carries only identity, naming and details. It has no links, tenant
    /// data or metadata, and its id is converted to an AccountId.
    /// </summary>
    public PlatformHubAccountResource Create(PlatformHubAccount account)
    {
        return new PlatformHubAccountResource
        {
            Id = account.Id.ToAccountId(),
            Name = account.Name,
            Slug = account.Slug,
            Description = account.Description,
            Details = CreateDetails(account.Details)
        };
    }

    /// <summary>
    /// Picks the provider from the registry by the details' account type, so that each account type
    /// maps its own details shape.
    /// </summary>
    private AccountDetailsResource CreateDetails(AccountDetails details)
    {
        var provider = accountTypeRegistry.GetTypeProviderByType(details.AccountType);
        return provider.Mapper.MapToResource(details);
    }
}
