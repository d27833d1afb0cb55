using System;
using System.Collections.Generic;
using System.Text;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    /// <summary>
    /// A service message allows scripts to communicate with Octopus, by logging commands to Octopus
    /// The service message format is ##octopus[name properties...]
    /// </summary>
    public class ServiceMessage
    {
        /// <summary>
        /// Property names match without regard to case only when the constructor builds this
        /// dictionary; a caller's dictionary keeps its own comparer.
        /// </summary>
        private readonly Dictionary<string, string> properties;

        public ServiceMessage(string name, Dictionary<string, string> properties = null)
        {
            this.Name = name;
            this.properties = properties ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Name { get; }
        public IDictionary<string, string> Properties => properties;

        /// <summary>
        /// Returns null when the key is absent, so callers cannot tell a missing property from one
        /// set to null.
        /// </summary>
        public string GetValue(string key)
        {
            return properties.TryGetValue(key, out var value) ? value : null;
        }

        public override string ToString()
        {
            var message = new StringBuilder();
            message.Append("##octopus[").Append(Name);

            // Properties are written in the dictionary's enumeration order, each as key="base64
            // value".
            foreach (var item in properties)
            {
                message.Append(" ")
                    .Append(item.Key).Append("=\"")
                    .Append(EncodeValue(item.Value))
                    .Append("\"");
            }

            message.Append("]");

            return message.ToString();
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes keeps quotes, spaces and brackets in a value from breaking the
        /// ##octopus[...] framing; "ab" becomes "YWI=".
        /// </summary>
        public static string EncodeValue(string value)
        {
            return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value));
        }
    }
}
