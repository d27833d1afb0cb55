/*
 * Record pairing a project id with a tag id, stored in the ProjectTag table.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Octopus.Core.Model.ProjectTags
{
    [Table("ProjectTag")]
    public record ProjectTag(
        string ProjectId,
        string TagId);
}
