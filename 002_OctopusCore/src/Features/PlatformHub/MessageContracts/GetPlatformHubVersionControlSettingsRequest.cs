/*
 * Parameterless, system-scoped request whose reply is the current Platform Hub version control
 * settings resource.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

// ReSharper disable CheckNamespace

namespace Octopus.Core.Features.PlatformHub.MessageContracts
{
    [MessageContract]
    public class GetPlatformHubVersionControlSettingsRequest : IRequest<GetPlatformHubVersionControlSettingsRequest, PlatformHubVersionControlSettingsResource>, ISystemScoped
    {
    }
}
