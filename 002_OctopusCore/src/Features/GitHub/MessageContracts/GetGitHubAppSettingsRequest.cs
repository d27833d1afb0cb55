/*
 * A parameterless system-scoped request answered by GetGitHubAppSettingsResponse. Unlike most
 * contracts here, its constructor is public.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.GitHub.MessageContracts;

[MessageContract]
public class GetGitHubAppSettingsRequest : IRequest<GetGitHubAppSettingsRequest, GetGitHubAppSettingsResponse>, ISystemScoped
{
    public GetGitHubAppSettingsRequest()
    {
    }
}
