/*
 * System-scoped command carrying the whole desired audit stream setup. The handler always
 * overwrites Active and Description with these values, so an omitted Active becomes false and an
 * omitted Description becomes null.
 */
using Octopus.Core.Resources.AuditStream.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.AuditStream.MessageContracts;

[MessageContract]
public class ModifyAuditStreamConfigurationCommand
    : ICommand<ModifyAuditStreamConfigurationCommand, ModifyAuditStreamConfigurationResponse>,
        ISystemScoped
{
    [Optional]
    public IAuditStreamConfigurationResource? StreamConfigurationResource { get; set; }

    [Optional]
    public bool Active { get; set; }
    
    [Optional]
    public string? Description { get; set; }
}
