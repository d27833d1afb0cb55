using CalvaDor.MessageContracts;
using Octopus.Variables;

namespace Octopus.Core.Model.Projects;

public static class PropertyValueResourceExtensionMethods
{
    /// <summary>
    /// The stored form of a value sent in by the API, with nothing stored before it to keep (see
    /// PropertyValueMapping.ToModel).
    /// </summary>
    public static PropertyValue? ToModel(this PropertyValueResource? resource) => PropertyValueMapping.ToModel(null, resource);
}
