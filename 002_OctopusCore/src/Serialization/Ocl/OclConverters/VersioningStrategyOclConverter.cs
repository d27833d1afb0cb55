using System;
using Octopus.Core.Model.Projects;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// The versioning strategy is a block holding either the version template or the donor package
    /// whose version the release takes; an absent one leaves the property out.
    /// </summary>
    public class VersioningStrategyOclConverter : DefaultBlockOclConverter
    {
        public override bool CanConvert(Type type) => type == typeof(VersioningStrategy);
    }
}
