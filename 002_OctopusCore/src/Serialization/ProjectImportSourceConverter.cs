/*
 * Gives the inherited-class converter the "Type" property name and maps its values: "space" to
 * ProjectImportFromSpaceSource and "upload" to ProjectImportFromUploadSource.
 */
using Octopus.Core.Resources;
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Serialization;

class ProjectImportSourceConverter : InheritedClassConverter<ProjectImportSource>
{
    static readonly Dictionary<string, Type> mappings = new Dictionary<string, Type>
    {
        { "space", typeof(ProjectImportFromSpaceSource) },
        {"upload", typeof(ProjectImportFromUploadSource)}
    };
    
    protected override IDictionary<string, Type> DerivedTypeMappings => mappings;
    protected override string TypeDesignatingPropertyName => "Type";
}
