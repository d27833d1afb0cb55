/*
 * The default cloner for IVersion. It returns the very instance it was given rather than a new
 * one.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Versioning;

#nullable enable
namespace Octopus.Core.Model.Cloning.DeepCloners
{
    [DefaultDeepCloner]
    public class VersionDeepCloner : IDeepCloner<IVersion>
    {
        public static IVersion DeepClone(IVersion input)
        {
            //IVersion is an immutable value
            return input;
        }
    }
}
