/*
 * Space-scoped command message that carries an uploaded package file for the built-in feed and is
 * answered with UploadNugetPackageResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Nuget.MessageContracts;

[MessageContract]
public class UploadNugetPackageCommand : ICommand<UploadNugetPackageCommand, UploadNugetPackageResponse>, ISpaceScoped
{
    protected UploadNugetPackageCommand() { }

    public UploadNugetPackageCommand(SpaceId spaceId, FileUploadRequest file)
    {
        SpaceId = spaceId;
        File = file;
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public FileUploadRequest File { get; set; }
    
    [Optional]
    public OverwriteMode? OverwriteMode { get; set; }

    /// <summary>
    /// Text fallback the handler reads only when OverwriteMode is null: "true" or "false", with
    /// trailing slashes allowed, maps to overwrite or fail-if-exists.
    /// </summary>
    [Optional]
    public string? Replace { get; set; }
}
