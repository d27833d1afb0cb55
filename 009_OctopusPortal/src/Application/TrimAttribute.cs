/*
 * Declares a marker attribute for properties with no members. It can be applied once per property,
 * and overriding properties inherit it.
 */
using System;

namespace Octopus.Portal.Application
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class TrimAttribute : Attribute
    {

    }
}
