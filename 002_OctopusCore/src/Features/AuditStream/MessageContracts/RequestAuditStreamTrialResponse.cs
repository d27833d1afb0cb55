/*
 * Empty acknowledgement returned once a trial has been requested.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.AuditStream.MessageContracts;

[MessageContract]
public class RequestAuditStreamTrialResponse
{
}
