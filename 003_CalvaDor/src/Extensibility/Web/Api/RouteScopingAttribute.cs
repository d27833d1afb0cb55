using System;

namespace CalvaDor.Extensibility.Web.Api
{
    /// <summary>
    /// Placed on a controller base class; read from the controller type when a request resolves its
    /// space partitions.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class RouteScopingAttribute : Attribute
    {
        public RouteScopingAttribute(RouteScoping routeScoping)
        {
            RouteScoping = routeScoping;
        }

        public RouteScoping RouteScoping { get; }
    }
}
