/*
 * Wraps the audit stream configuration resource returned for a get request. The protected
 * parameterless constructor allows creation without arguments and leaves Resource null.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.AuditStream.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.AuditStream.MessageContracts;

[MessageContract]
public class GetAuditStreamConfigurationResponse
{
    public GetAuditStreamConfigurationResponse(AuditStreamConfigurationResource resource)
    {
        Resource = resource;
    }

    protected GetAuditStreamConfigurationResponse() { }

    [Required]
    public AuditStreamConfigurationResource Resource { get; set; }
}
