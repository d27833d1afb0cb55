/*
 * Message contract asking which environments are available to a set of tenant and project pairs;
 * the optional TenantProjects defaults to an empty array, so it is not null when omitted.
 */
using System;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.DeploymentFreezes.Bff.MessageContracts;

[Experimental]
[MessageContract]
public class SearchAvailableEnvironmentsBffRequest : IRequest<SearchAvailableEnvironmentsBffRequest, SearchAvailableEnvironmentsBffResponse>
{
    [Optional] public TenantProject[] TenantProjects { get; set; } = Array.Empty<TenantProject>();
}
