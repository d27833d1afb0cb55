using System.Threading;
using System.Threading.Tasks;
using Nancy;

namespace CalvaDor.Web.Infrastructure.Api
{
    // A pipeline hook similar to OctopusPipelines.AfterRequest but which returns a task that will be awaited in the pipeline.
    // Can be used instead of Task.Run to ensure errors happening in the task do not terminate the Calvador.
    public interface IPipelineAfterRule
    {
        /// <summary>
        /// The returned task is awaited inside the pipeline, so its failures stay in the request
        /// and do not bring the server down.
        /// </summary>
        Task AfterAsync(NancyContext context, CancellationToken cancellationToken);
    }
}
