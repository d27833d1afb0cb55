using System;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// A variable collection is written as one block per variable; reading refills the collection
    /// the variable set holds.
    /// </summary>
    public class VariableCollectionOclConverter : DefaultCollectionOclConverter
    {
        public override bool CanConvert(Type type)
            => type == typeof(Octopus.Variables.VariableCollection);
    }
}
