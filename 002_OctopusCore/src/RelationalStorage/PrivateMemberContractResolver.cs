using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Octopus.Core.RelationalStorage;

/// <summary>
/// Lets Newtonsoft.Json populate properties that have a public getter but a non-public setter when
/// deserialising.
/// </summary>
public class PrivateMemberContractResolver : DefaultContractResolver
{
    protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
    {
        var property = base.CreateProperty(member, memberSerialization);

        // if this is a private property, but with a public get and a private set, pretend it is public
        if (!property.Writable)
        {
            if (member is PropertyInfo info)
            {
                // Passing true finds non-public setters too; a getter-only property has none and
                // stays read-only.
                var hasSetMethod = info.GetSetMethod(true) != null;
                property.Writable = hasSetMethod;
            }
        }

        return property;
    }
}
