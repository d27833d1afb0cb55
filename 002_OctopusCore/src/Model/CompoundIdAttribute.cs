/*
 * Attribute that tags its target with a fixed id prefix string.
 */
using System;

namespace Octopus.Core.Model
{
    public class CompoundIdAttribute : Attribute
    {
        public CompoundIdAttribute(string prefix)
        {
            Prefix = prefix;
        }

        public string Prefix { get; }
    }
}
