/*
 * Response carrying the Platform Hub git persistence settings. With the parameterless constructor,
 * PersistenceSettings holds a freshly constructed object instead of null.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetPlatformHubConnectionBffResponse : IResponse
{
    public GetPlatformHubConnectionBffResponse(GitPersistenceSettingsResource persistenceSettings)
    {
        PersistenceSettings = persistenceSettings;
    }

    public GetPlatformHubConnectionBffResponse()
    {
    }

    [Optional]
    public GitPersistenceSettingsResource PersistenceSettings { get; set; } = new();
}
