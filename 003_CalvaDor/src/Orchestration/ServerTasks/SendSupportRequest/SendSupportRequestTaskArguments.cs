// Arguments of the SendSupportRequest server task (ServerTaskFactory writes them, SendSupportRequestTaskController reads them): written from those calls.
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace CalvaDor.Orchestration.ServerTasks.SendSupportRequest
{
    /// <summary>
    /// Carries only the support request id; the request itself is looked up by that id.
    /// </summary>
    public class SendSupportRequestTaskArguments
    {
        public SendSupportRequestTaskArguments(SupportRequestId supportRequestId)
        {
            SupportRequestId = supportRequestId;
        }

        public SupportRequestId SupportRequestId { get; }
    }
}
