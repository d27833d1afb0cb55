using System;
using CalvaDor.MessageContracts;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// A reference collection (a set of ids or names) is one attribute holding a list of strings:
    /// <c>environments = ["production", "staging"]</c>. Reading refills the set the property holds.
    /// </summary>
    public class ReferenceCollectionOclConverter : DefaultCollectionOclConverter
    {
        public override bool CanConvert(Type type) => type == typeof(ReferenceCollection);
    }
}
