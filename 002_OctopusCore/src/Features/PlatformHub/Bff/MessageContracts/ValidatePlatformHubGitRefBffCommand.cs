/*
 * A command asking for validation of a Git ref of unknown kind, where the constructor argument
 * initializes the required GitRef property.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

[MessageContract]
public class ValidatePlatformHubGitRefBffCommand(GitUnknownRef gitRef)
    : ICommand<ValidatePlatformHubGitRefBffCommand, ValidatePlatformHubGitRefBffResponse>
{
    [Required]
    public GitUnknownRef GitRef { get; set; } = gitRef;
}
