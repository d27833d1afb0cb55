using System.Text.Json.Serialization;

namespace Octopus.Core.Util.SmtpClient
{
    /// <summary>
    /// The body of a request to the signing service: the value to sign, under "payload".
    /// </summary>
    public class Payload<T>
    {
        public Payload(T value)
        {
            Value = value;
        }

        [JsonPropertyName("payload")]
        public T Value { get; }
    }
}
