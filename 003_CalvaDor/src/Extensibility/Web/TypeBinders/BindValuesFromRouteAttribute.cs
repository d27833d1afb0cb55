using System;

namespace CalvaDor.Extensibility.Web.TypeBinders
{
    /// <summary>
    /// Says that an action's contract takes values from the route too, such as the {id} in the URL.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class BindValuesFromRouteAttribute : Attribute
    {
    }
}
