/*
 * Wraps the configuration resource after a modification is saved. The protected parameterless
 * constructor allows creation without arguments and leaves Resource null until set.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.AuditStream.MessageContracts;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.AuditStream.MessageContracts;

[MessageContract]
public class ModifyAuditStreamConfigurationResponse
{
    public ModifyAuditStreamConfigurationResponse(AuditStreamConfigurationResource resource)
    {
        Resource = resource;
    }

    protected ModifyAuditStreamConfigurationResponse() { }

    [Required]
    public AuditStreamConfigurationResource Resource { get; set; }
}
