/*
 * Declares a data-free marker attribute, allowed at most once per class.
 */
using System;

namespace Octopus.Core.Serialization.Json
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ExplicitRegistrationConverter : Attribute
    {
    }
}
