/*
 * Pairs a metadata description with an untyped values object for templates.
 */
using CalvaDor.Extensibility.Metadata;

namespace Octopus.Core.Resources
{
    public class CloudTemplateMetadata
    {
        public Metadata Metadata { get; set; }
        public object Values { get; set; }
    }
}
