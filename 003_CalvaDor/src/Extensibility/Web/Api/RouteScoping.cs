namespace CalvaDor.Extensibility.Web.Api
{
    /// <summary>
    /// Says whether a controller's routes work within one space, across the whole system, or both;
    /// the value is also the key of the space partitions definition factory a request resolves.
    /// </summary>
    public enum RouteScoping
    {
        Space,
        Mixed,
        System
    }
}
