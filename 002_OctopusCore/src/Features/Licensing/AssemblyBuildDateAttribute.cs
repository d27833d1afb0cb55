/*
 * Assembly-level attribute that holds a build date and time as a string, stored exactly as passed
 * and exposed read-only through BuildDateTimeUtc.
 */
using System;

namespace Octopus.Core.Features.Licensing
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyBuildDateAttribute : Attribute
    {
        public AssemblyBuildDateAttribute(string buildDateTimeUtc)
        {
            BuildDateTimeUtc = buildDateTimeUtc;
        }

        public string BuildDateTimeUtc { get; }
    }
}
