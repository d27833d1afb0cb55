/*
 * Holds the Nancy context of the current request so that other code can receive it through
 * ICurrentRequest.
 */
using Nancy;

namespace CalvaDor.Web.Infrastructure.Json
{
    public class CurrentRequest : ICurrentRequest
    {
        public CurrentRequest(NancyContext nancyContext)
        {
            NancyContext = nancyContext;
        }

        public NancyContext NancyContext { get; }
    }
}
