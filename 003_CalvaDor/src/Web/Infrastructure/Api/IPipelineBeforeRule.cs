using System.Threading;
using System.Threading.Tasks;
using Nancy;

namespace CalvaDor.Web.Infrastructure.Api
{
    /// <summary>
    ///   Handle async eventing within the nancy pipeline in response to an HTTP[S] request
    /// </summary>
    public interface IPipelineBeforeRule
    {
        /// <summary>
        /// A non-null response ends the request with that response.
        /// </summary>
        Task<Response> BeforeAsync(NancyContext context, CancellationToken cancellationToken);
    }
}
