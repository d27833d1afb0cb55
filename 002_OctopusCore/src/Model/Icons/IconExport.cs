/*
 * Export form of Icon, with nullable Id and Color. The parameterless constructor serves JSON
 * deserialisation, and the other copies both fields from an Icon.
 */
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;

namespace Octopus.Core.Model.Icons
{
    [IsExportModelFor(typeof(Icon))]
    public class IconExport
    {
        public string? Id { get; set; }
        public string? Color { get; set; }

        [JsonConstructor]
        public IconExport()
        {
        }

        public IconExport(Icon input) 
        {
            Id = input.Id;
            Color = input.Color;
        }
    }
}
