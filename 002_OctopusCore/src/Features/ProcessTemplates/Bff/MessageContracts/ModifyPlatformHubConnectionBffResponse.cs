/*
 * Response returning git persistence settings for the platform hub connection. It has no
 * parameterless constructor, so it is built only through its public one.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ModifyPlatformHubConnectionBffResponse : IResponse
{
    public ModifyPlatformHubConnectionBffResponse(GitPersistenceSettingsResource persistenceSettings)
    {
        PersistenceSettings = persistenceSettings;
    }

    [Required]
    public GitPersistenceSettingsResource PersistenceSettings { get; set; }
}
