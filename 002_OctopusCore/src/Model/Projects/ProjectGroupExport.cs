/*
 * Serializable snapshot of a ProjectGroup for export, with a parameterless constructor for
 * Newtonsoft.Json and one that copies from a live group.
 */
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects
{
    [IsExportModelFor(typeof(ProjectGroup))]
    public class ProjectGroupExport
    {
        [JsonConstructor]
        public ProjectGroupExport()
        {
        }

        public ProjectGroupExport(ProjectGroup input)
        {
            Id = input.Id;
            Name = input.Name;
            Description = input.Description;
            SpaceId = input.SpaceId;
            Slug = input.Slug;
            // ToArray gives the export its own copy of the bytes, and a null DataVersion stays
            // null.
            DataVersion = input.DataVersion?.ToArray();
        }

        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public SpaceId SpaceId { get; set; }
        public string? Slug { get; set; }
        public byte[]? DataVersion { get; set; }
    }
}
