using System;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// Records the name a resource type was known by in earlier versions of the API.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BackwardsCompatibilityAttribute : Attribute
    {
        public BackwardsCompatibilityAttribute(string formerName)
        {
            FormerName = formerName;
        }

        public string FormerName { get; }
    }
}
