/*
 * Contracts for a posted tenant variable: a read-only value with an environment scope, and a
 * payload form.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Tenants.MessageContracts
{
    public interface ITenantVariable
    {
        PropertyValueResource Value { get; }
        ITenantVariableScope Scope { get; }
    }

    /// <summary>
    /// Payload adds writable Id, OwnerId and TemplateId on top of value and scope.
    /// </summary>
    public interface ITenantVariablePayload : ITenantVariable
    {
        string Id { get; set; }
        string OwnerId { get; set; }
        string TemplateId { get; set; }
    }
}
