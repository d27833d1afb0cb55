/*
 * Defines a system-scoped request holding a required partial name for searching external
 * authentication providers. Its reply carries a read-only list of ExternalUserLookupResult values
 * and a LinkCollection. Both types pair a protected parameterless constructor with a public one
 * that sets every required value.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Users.MessageContracts;

[MessageContract]
public class SearchExternalAuthenticationProvidersRequest: IRequest<SearchExternalAuthenticationProvidersRequest, SearchExternalAuthenticationProvidersResponse>, ISystemScoped
{
    protected SearchExternalAuthenticationProvidersRequest() { }
    public SearchExternalAuthenticationProvidersRequest(string partialName)
    {
        PartialName = partialName;
    }

    [Required]
    public string PartialName { get; set; }
}

[MessageContract]
public class SearchExternalAuthenticationProvidersResponse
{
    protected SearchExternalAuthenticationProvidersResponse() { }
    public SearchExternalAuthenticationProvidersResponse(IReadOnlyList<ExternalUserLookupResult> results, LinkCollection links)
    {
        Results = results;
        Links = links;
    }

    [Required]
    public IReadOnlyList<ExternalUserLookupResult> Results { get; set; }

    [Required]
    public LinkCollection Links { get; set; }
}
