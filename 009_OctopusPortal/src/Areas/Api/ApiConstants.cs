/*
 * Constants for the API: the header carries API keys, and Namespace qualifies XML roots.
 */
namespace Octopus.Portal.Areas.Api
{
    public class ApiConstants
    {
        public const string ApiSchemaVersion = "2.0.0";
        public const string ApiHttpHeaderName = "X-Octopus-ApiKey";
        public const string Namespace = "http://schemas.bralelor.com/octopus/api/v3";
    }
}
