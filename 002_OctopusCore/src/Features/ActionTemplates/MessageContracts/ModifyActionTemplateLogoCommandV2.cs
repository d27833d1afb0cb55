/*
 * Second version of the logo command. It implements IMixedScoped, takes only the template id in
 * its constructor, and leaves SpaceId optional and nullable.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class ModifyActionTemplateLogoCommandV2 : ICommand<ModifyActionTemplateLogoCommandV2, ModifyActionTemplateLogoResponseV2>, IMixedScoped
{
    protected ModifyActionTemplateLogoCommandV2() {}

    public ModifyActionTemplateLogoCommandV2(ActionTemplateId id)
    {
        Id = id;
    }
    
    /// <summary>
    /// May stay null; unlike the first version, this contract does not require a space.
    /// </summary>
    [Optional]
    public SpaceId? SpaceId { get; set; }
    
    [Required]
    public ActionTemplateId Id { get; set; }
    
    [Optional]
    public FileUploadRequest File { get; set; }
}
