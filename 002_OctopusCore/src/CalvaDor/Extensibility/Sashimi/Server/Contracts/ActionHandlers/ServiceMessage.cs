using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers
{
    /// <summary>
    /// A service message allows scripts to communicate with Octopus, by logging commands to Octopus
    /// The service message format is ##octopus[name properties...]
    /// </summary>
    public class ServiceMessage
    {
        /// <summary>
        /// Property names match without regard to case only when the constructor builds this
        /// dictionary; a caller's dictionary keeps its own comparer. A message loaded from the
        /// store has none until Properties is first read, which builds it from PropertiesList.
        /// </summary>
        private Dictionary<string, string> properties;

        // Used by the store when it loads a message row; its properties come in PropertiesList.
        private ServiceMessage()
        {
        }

        public ServiceMessage(string name, Dictionary<string, string> properties = null)
        {
            this.Name = name;
            this.properties = properties ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            PropertiesList = this.properties.Select(p => new ServiceMessageProperty(p.Key, p.Value)).ToList();
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// The rows the store keeps for this message's properties, one a name.
        /// </summary>
        public List<ServiceMessageProperty> PropertiesList { get; private set; } = new List<ServiceMessageProperty>();

        public IDictionary<string, string> Properties => properties ??= PropertiesList.ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null when the key is absent, so callers cannot tell a missing property from one
        /// set to null.
        /// </summary>
        public string GetValue(string key)
        {
            return Properties.TryGetValue(key, out var value) ? value : null;
        }

        public override string ToString()
        {
            var message = new StringBuilder();
            message.Append("##octopus[").Append(Name);

            // Properties are written in the dictionary's enumeration order, each as key="base64
            // value".
            foreach (var item in Properties)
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
