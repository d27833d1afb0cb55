/*
 * Assembly-level attribute that carries a last-commit UTC date-time as a string, stored exactly as
 * passed and exposed read-only.
 */
using System;

namespace Octopus.Core.Features.Licensing
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class AssemblyLastCommitDateAttribute : Attribute 
    {
        public AssemblyLastCommitDateAttribute(string lastCommitDateTimeUtc)
        {
            LastCommitDateTimeUtc = lastCommitDateTimeUtc;
        }
        public string LastCommitDateTimeUtc { get; }
    }
}
