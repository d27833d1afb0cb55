using System;
using Newtonsoft.Json;
using System.Linq;

namespace Octopus.Core.Serialization.Json;

public static class JsonSerializerSettingsExtensionMethods
{
    /// <summary>
    /// Inserts the converter before all of the given types. Some of the built in converters try and parse everything as
    /// one of its data types (particularly Instants). If the serialised type inherits one of their types it can go very wrong.
    /// </summary>
    public static void AddConverterBefore(this JsonSerializerSettings settings, JsonConverter converterToInsert, params Type[] beforeAll)
    {
        // The converter goes ahead of the first existing converter whose exact type is listed;
        // subclasses of a listed type are not matched.
        var converterToInsertBeforeIndex = settings.Converters.FirstOrDefault(x => beforeAll.Contains(x.GetType()));
        if (converterToInsertBeforeIndex != null)
        {
            settings.Converters.Insert(settings.Converters.IndexOf(converterToInsertBeforeIndex), converterToInsert);
        }
        else
        {
            // With no listed converter present, it is added last and has the lowest priority.
            settings.Converters.Add(converterToInsert);
        }
    }
}
