/*
 * Holds the JSON body SupportLink returns after a successful submission.
 */
using System.Security.Cryptography;

namespace CalvaDor.Orchestration.ServerTasks.SendSupportRequest
{
    record SupportLinkSubmissionResponse(
        string RequestId);
}
