using System;

namespace CalvaDor.Extensibility.Web.Controllers
{
    /// <summary>
    /// Marks an action parameter whose value the API contract binder fills from the route, query
    /// and body together. It names no binding source of its own, so the contract binder keeps it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class IgnoreBindParameterAttribute : Attribute
    {
    }
}
