/*
 * Declares a marker attribute that can be applied only to properties.
 */
using System;

namespace Octopus.Core.Model
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptedAttribute : Attribute
    {
    }
}
