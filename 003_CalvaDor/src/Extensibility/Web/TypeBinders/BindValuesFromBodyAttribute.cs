using System;

namespace CalvaDor.Extensibility.Web.TypeBinders
{
    /// <summary>
    /// Says that an action's contract takes its values from the request body.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class BindValuesFromBodyAttribute : Attribute
    {
    }
}
