/*
 * Export form of a named reference with the same three fields; Newtonsoft.Json builds it through
 * the parameterless constructor and then sets the properties, while the other constructor copies a
 * live item.
 */
using Newtonsoft.Json;
using Octopus.Core.Serialization.ExportModel;

namespace Octopus.Core.Resources
{
    [IsExportModelFor(typeof(NamedReferenceItem))]
    public class NamedReferenceItemExport
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool DisplayIdAndName { get; set; }

        [JsonConstructor]
        public NamedReferenceItemExport()
        {
        }

        public NamedReferenceItemExport(NamedReferenceItem input)
        {
            Id = input.Id;
            DisplayName = input.DisplayName;
            DisplayIdAndName = input.DisplayIdAndName;
        }
    }
}
