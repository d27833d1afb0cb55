/*
 * Command asking for an audit stream trial; it carries no data at all.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.AuditStream.MessageContracts;

[MessageContract]
public class RequestAuditStreamTrialCommand
    : ICommand<RequestAuditStreamTrialCommand, RequestAuditStreamTrialResponse>
{
}
