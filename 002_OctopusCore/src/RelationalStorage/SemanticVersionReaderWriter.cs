/*
 * Wraps a property reader/writer so that a version-typed property is stored as text. Reading turns
 * an IVersion into its string form, and writing parses the stored text back into a semantic
 * version.
 */
using Nevermore;
using Nevermore.Mapping;
using Octopus.Versioning;

namespace Octopus.Core.RelationalStorage
{
    public class SemanticVersionReaderWriter : PropertyReaderWriterDecorator
    {
        public SemanticVersionReaderWriter(IPropertyReaderWriter<object> original) : base(original)
        {
        }

        public override object Read(object target)
        {
            // Anything that is not an IVersion, including null, is read as an empty string.
            return base.Read(target) is IVersion version ? version.ToString() : string.Empty;
        }

        public override void Write(object target, object value)
        {
            // A null value is parsed as an empty string rather than passed on as null.
            var text = (value ?? string.Empty).ToString();
            base.Write(target, VersionFactory.CreateSemanticVersion(text, true));
        }
    }
}
