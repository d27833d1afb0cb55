/*
 * Holds the authorize URL returned for the app, set once at construction.
 */
namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class GetAppAuthorizeUrlResponse
    {
        public GetAppAuthorizeUrlResponse(string url)
        {
            Url = url;
        }
        
        public string Url { get; }
    }
}
