/*
 * Holds a service message name together with its string properties.
 */
using System;
using System.Collections.Generic;

namespace Octopus.Worker.Scripting
{
    public class ServiceMessage
    {
        readonly string name;
        readonly Dictionary<string, string> properties;

        public ServiceMessage(string name, Dictionary<string, string> properties = null)
        {
            this.name = name;
            // The default dictionary ignores key case. A supplied dictionary keeps whatever
            // comparer it was built with.
            this.properties = properties ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string Name => name;

        public IDictionary<string, string> Properties => properties;

        public string GetValue(string key)
        {
            string value;
            // A missing key yields null rather than throwing.
            if (!properties.TryGetValue(key, out value))
                return null;
            return value;
        }
    }
}
