/*
 * Starts a task that sends a support request, and returns the string produced for that task.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace Octopus.Core.Features.SupportRequests;

public interface ISendSupportRequestTaskService
{
    Task<string> StartTask(SupportRequestId supportRequestId, CancellationToken cancellationToken);
}
