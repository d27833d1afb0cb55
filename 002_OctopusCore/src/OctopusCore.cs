/*
 * Exposes the assembly that contains this type through one static field.
 */
using System.Reflection;

namespace Octopus.Core
{
    public static class OctopusCore
    {
        public static readonly Assembly Assembly = typeof(OctopusCore).Assembly;
    }
}
