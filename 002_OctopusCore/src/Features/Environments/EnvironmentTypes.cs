/*
 * Defines a case-insensitive string tiny type for environment kinds, with a static catalog that
 * builds the three known values from their own property names.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Environments
{
    public class EnvironmentType : CaseInsensitiveStringTinyType
    {
        /// <summary>
        /// Internal, so code outside this assembly can only get values through EnvironmentTypes.
        /// </summary>
        internal EnvironmentType(string value) : base(value)
        {
        }
    }

    public static class EnvironmentTypes
    {
        public static EnvironmentType Static => new(nameof(Static));

        public static EnvironmentType Parent => new(nameof(Parent));

        public static EnvironmentType Ephemeral => new(nameof(Ephemeral));
    }
}
