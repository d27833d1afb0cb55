/*
 * Wraps a property accessor so a NuGetVersion property reads out as its string and is written from
 * any value's string form, with null or empty stored as null.
 */
using Nevermore.Mapping;
using NuGet.Versioning;

namespace Octopus.Core.RelationalStorage
{
    public class NuGetVersionReaderWriter : PropertyReaderWriterDecorator
    {
        public NuGetVersionReaderWriter(IPropertyReaderWriter<object> original)
            : base(original)
        {
        }

        public override object? Read(object target)
        {
            return base.Read(target)?.ToString();
        }

        public override void Write(object target, object? value)
        {
            var stringValue = value != null ? value.ToString() : null;
            base.Write(target, string.IsNullOrEmpty(stringValue) ? null : new NuGetVersion(stringValue));
        }
    }
}
