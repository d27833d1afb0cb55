/*
 * Newtonsoft serializer whose Converters getter returns a new collection, holding only the
 * PropertyValueResource converter, on each read.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.ServerTasks;

public class ServerTaskArgumentsJsonSerializer : JsonSerializer
{
    public override JsonConverterCollection Converters
    {
        get
        {
            var converters = new JsonConverterCollection();
            converters.Add(new PropertyValueResource.PropertyValueJsonConverter());
            return converters;
        }
    }
}
