/*
 * Deep-clones a PropertyValue by building a new one from its value and its sensitivity flag.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Variables;

namespace Octopus.Core.Model.Cloning.DeepCloners
{
    public class PropertyValueDeepCloner : IDeepCloner<PropertyValue>
    {
        public static PropertyValue DeepClone(PropertyValue input)
        {
            return new PropertyValue(input.Value, input.IsSensitive);
        }
    }
}
