/*
 * Message contract that describes a connection agent registration by agent id and an optional
 * last-modified time. A factory fills both fields from a ConnectionAgentRegistration model.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Orca;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Orca.MessageContracts;

[MessageContract]
[Experimental]
public class ConnectionAgentRegistrationResource
{
    /// <summary>
    /// The required modifier makes object initializers set AgentId, while [Required] is checked
    /// during data-annotation validation.
    /// </summary>
    [Required]
    public required string AgentId { get; set; }

    [Optional]
    public DateTimeOffset? LastModifiedOn { get; set; }

    public static ConnectionAgentRegistrationResource From(ConnectionAgentRegistration connectionAgentRegistration) =>
        new ConnectionAgentRegistrationResource
        {
            AgentId = connectionAgentRegistration.AgentIdValue,
            LastModifiedOn = connectionAgentRegistration.LastModified
        };
}
