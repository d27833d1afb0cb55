/*
 * Declares a marker attribute with no members that can be applied only to classes.
 */
using System;

namespace Octopus.Core.Model
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExplicitBusinessProcessAnimationAttribute : Attribute
    {
    }
}
