/*
 * Parses a SCIM attribute path into an attribute, an optional bracketed filter and an optional
 * sub-attribute, and formats it back. For example, emails[type eq "work"].value gives Attribute
 * "emails", a filter parsed from type eq "work", and SubAttribute "value". Without brackets,
 * name.givenName splits at the first dot only.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Features.Scim._2._0.Filtering;

namespace Octopus.Core.Features.Scim._2._0
{
    [JsonConverter(typeof(ScimPathJsonConverter))]
    public class ScimPath
    {
        public string Attribute { get; }
        public string SubAttribute { get; }

        public ScimFilterNode Filter { get; }

        public ScimPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Path cannot be null or empty", nameof(path));
            }

            var startFilterIndex = path.IndexOf('[');
            var endFilterIndex = path.IndexOf(']');

            // A ']' that is missing or comes before '[' sends the path to the plain split below,
            // which leaves the brackets inside Attribute.
            if (startFilterIndex >= 0 && endFilterIndex > startFilterIndex)
            {
                Attribute = path[..startFilterIndex];
                var filterText = path.Substring(startFilterIndex + 1, endFilterIndex - (startFilterIndex + 1));
                Filter = new ScimFilterParser(filterText).Parse();

                var dotIndex = path.IndexOf('.', endFilterIndex);
                SubAttribute = dotIndex == -1 ? null : path[(dotIndex + 1)..];
            }
            else
            {
                // Splitting with a limit of two keeps later dots in the sub-attribute, so "a.b.c"
                // gives "a" and "b.c".
                var parts = path.Split('.', 2);
                Attribute = parts[0];
                SubAttribute = parts.Length > 1 ? parts[1] : null;
            }
        }

        public override string ToString()
        {
            var result = Attribute;
            if (Filter != null)
            {
                result += $"[{Filter}]";
            }

            if (SubAttribute != null)
            {
                result += "." + SubAttribute;
            }

            return result;
        }
    }
}
