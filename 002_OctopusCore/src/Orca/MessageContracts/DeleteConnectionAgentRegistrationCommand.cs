/*
 * Command message that asks to delete the connection agent registration with the given agent id;
 * the reply is an empty response contract.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Orca.MessageContracts;

[MessageContract]
[Experimental]
public class DeleteConnectionAgentRegistrationCommand : ICommand<DeleteConnectionAgentRegistrationCommand, DeleteConnectionAgentRegistrationResponse>
{
    protected DeleteConnectionAgentRegistrationCommand()
    {
    }

    /// <summary>
    /// Validation accepts 2 to 200 characters, so a one-character id fails.
    /// </summary>
    [Required]
    [StringLength(200, MinimumLength = 2, ErrorMessage = "Agent ID should be between 2 and 200 characters")]
    public string AgentIdValue { get; set; }

    public DeleteConnectionAgentRegistrationCommand(string agentIdValue)
    {
        AgentIdValue = agentIdValue;
    }
}
