/*
 * Holds the shared description for bad-request responses. Four possible causes are joined into one
 * string, with a CRLF after each cause except the last.
 */
namespace CalvaDor.Web.Controllers
{
    public static class ResponseDescriptions
    {
        public const string BadRequest =
            "Model validation failed.\r\n" +
            "No id parameter was provided.\r\n" +
            "No request body was supplied.\r\n" +
            "This resource is read-only and cannot be modified.";
    }
}
