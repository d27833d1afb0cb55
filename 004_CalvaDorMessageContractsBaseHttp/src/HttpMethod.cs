/*
 * The five HTTP verbs a route can declare, Get through Delete.
 */
namespace CalvaDor.MessageContracts.Base.HttpRoutes
{
    public enum HttpMethod
    {
        Get,
        Put,
        Post,
        Patch,
        Delete
    }
}
