/*
 * Command carrying git persistence settings for the platform hub connection, answered with a
 * ModifyPlatformHubConnectionBffResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class ModifyPlatformHubConnectionBffCommand : ICommand<ModifyPlatformHubConnectionBffCommand, ModifyPlatformHubConnectionBffResponse>
{
    [Required]
    public GitPersistenceSettingsResource PersistenceSettings { get; set; }

    /// <summary>
    /// This constructor has no access modifier, so it defaults to private and outside code must
    /// supply settings.
    /// </summary>
    ModifyPlatformHubConnectionBffCommand()
    {
    }

    public ModifyPlatformHubConnectionBffCommand(GitPersistenceSettingsResource settings)
    {
        PersistenceSettings = settings;
    }
}
