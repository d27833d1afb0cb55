/*
 * A Newtonsoft contract resolver for event store serialization. It drops any member marked
 * ExportSkipped, including inherited attributes, and drops the LastModified timestamp declared on
 * Aggregate.
 */
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Model;

namespace Octopus.Core.Auditing
{
    public class EventStoreContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            if (member.GetCustomAttributes(typeof(ExportSkippedAttribute), true).Any())
            {
                property.Ignored = true;
            }

            // The check matches only LastModified as declared on Aggregate, so a property with the
            // same name declared on another type is still serialized.
            if (property.DeclaringType == typeof(Aggregate) && property.PropertyName == nameof(Aggregate.LastModified))
                property.Ignored = true;

            return property;
        }
    }
}
