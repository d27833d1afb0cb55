/*
 * Exception for a missing resource, always reported with HTTP status 404.
 */
namespace CalvaDor.Web.Infrastructure.Errors
{
    public class OctopusResourceNotFoundException : OctopusException
    {
        public OctopusResourceNotFoundException(string message) 
            : base(404, message)
        {
        }
    }
}
