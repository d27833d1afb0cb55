/*
 * Lists three route scopes, Space, Mixed and System, in that declared order.
 */
namespace CalvaDor.Web.Infrastructure
{
    public enum RouteScoping
    {
        Space,
        Mixed,
        System
    }
}
