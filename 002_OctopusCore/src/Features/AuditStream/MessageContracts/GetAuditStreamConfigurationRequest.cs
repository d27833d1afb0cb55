/*
 * Parameterless, system-scoped request for the single audit stream configuration, answered with
 * GetAuditStreamConfigurationResponse.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.AuditStream.MessageContracts;

[MessageContract]
public class GetAuditStreamConfigurationRequest
    : IRequest<GetAuditStreamConfigurationRequest, GetAuditStreamConfigurationResponse>,
        ISystemScoped
{
}
