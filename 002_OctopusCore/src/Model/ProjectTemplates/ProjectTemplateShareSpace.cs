using System.ComponentModel.DataAnnotations.Schema;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ProjectTemplates
{
    /// <summary>
    /// Represents which spaces a project template is shared to.
    /// Note: this record is preserved across migrations in sql clone backups so migrations will need to account for that.
    /// </summary>
    [Table("ProjectTemplateShareSpace", Schema = "PlatformHub")]
    public record ProjectTemplateShareSpace(SpaceId SpaceId);
}
