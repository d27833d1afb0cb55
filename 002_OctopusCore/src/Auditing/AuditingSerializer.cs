/*
 * A JSON serializer for audit data with fixed settings. Dates are read as DateTimeOffset and
 * written in ISO format in UTC. A type name is written only where the runtime type differs from
 * the declared type. Reference loops are skipped instead of throwing. EventStoreContractResolver
 * decides which properties are left out.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Octopus.Core.Serialization.Json;

namespace Octopus.Core.Auditing
{
    public class AuditingSerializer : OctopusJsonSerializer
    {
        public AuditingSerializer() : base(new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.DateTimeOffset,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            TypeNameHandling = TypeNameHandling.Auto,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ContractResolver = new EventStoreContractResolver(),
            Converters = new List<JsonConverter>
            {
                new IsoDateTimeConverter
                {
                    // Converts a value to UTC before it is written, so a time with a +10:00 offset
                    // is stored as the same instant in UTC.
                    DateTimeStyles = System.Globalization.DateTimeStyles.AdjustToUniversal
                }
            }
        })
        {
        }
    }
}
