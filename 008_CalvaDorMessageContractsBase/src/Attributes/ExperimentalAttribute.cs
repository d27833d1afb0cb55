/*
 * Declares an empty marker attribute that can only be placed on classes.
 */
using System;

namespace CalvaDor.MessageContracts.Base.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ExperimentalAttribute : Attribute
    {
    }
}
