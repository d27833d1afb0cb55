/*
 * Builds the API contract serializer from the legacy API settings. It swaps in a resolver that
 * makes [Required] value-type properties mandatory, and it leaves properties whose value is null
 * out of the written JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Octopus.Core.Serialization.Json;

[ExplicitRegistrationSerializer]
public class ApiContractSerializer : OctopusJsonSerializer
{
    public ApiContractSerializer(JsonSerialization legacyJsonSerializationSettings) : base(ConfigureSettings(legacyJsonSerializationSettings))
    {
    }

    static JsonSerializerSettings ConfigureSettings(JsonSerialization legacyJsonSerializationSettings)
    {
        var settings = legacyJsonSerializationSettings.GetApiSerializerSettings();
		settings.ContractResolver = new RequiredPropertiesContractResolver();
		settings.NullValueHandling = NullValueHandling.Ignore;
        return settings;
    }
}
