/*
 * A record mapped to the TargetTag table that pairs a machine id with a tag's id and name.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Octopus.Core.Model.TargetTags
{
    [Table("TargetTag")]
    public record TargetTag(string MachineId, string TagId, string TagName);
}
