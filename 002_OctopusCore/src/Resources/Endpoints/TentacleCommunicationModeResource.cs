/*
 * Case-insensitive string value naming how a Tentacle communicates, with Polling and Listening as
 * ready-made values.
 */
using Newtonsoft.Json;
using Octopus.TinyTypes;

namespace Octopus.Core.Resources.Endpoints
{
    public class TentacleCommunicationModeResource : CaseInsensitiveStringTinyType
    {
        /// <summary>
        /// Each access returns a new instance rather than a cached one.
        /// </summary>
        public static TentacleCommunicationModeResource Polling { get { return new TentacleCommunicationModeResource("Polling"); } }
        public static TentacleCommunicationModeResource Listening { get { return new TentacleCommunicationModeResource("Listening"); } }

        /// <summary>
        /// Json.NET uses this constructor when deserializing, passing the stored string.
        /// </summary>
        [JsonConstructor]
        public TentacleCommunicationModeResource(string value) : base(value)
        {
        }
    }
}
