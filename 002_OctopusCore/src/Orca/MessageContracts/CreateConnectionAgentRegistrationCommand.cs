/*
 * Command message that asks to create a connection agent registration from an agent id and a
 * public key; the reply is a ConnectionAgentRegistrationResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Orca.MessageContracts;

[MessageContract]
[Experimental]
public class CreateConnectionAgentRegistrationCommand
    : ICommand<CreateConnectionAgentRegistrationCommand, ConnectionAgentRegistrationResource>
{
    /// <summary>
    /// Protected, so code outside the class hierarchy must build the command through the
    /// two-argument constructor.
    /// </summary>
    protected CreateConnectionAgentRegistrationCommand()
    {
    }

    public CreateConnectionAgentRegistrationCommand(string agentIdValue, string publicKey)
    {
        AgentIdValue = agentIdValue;
        PublicKey = publicKey;
    }

    /// <summary>
    /// Validation accepts 2 to 200 characters; for example, "a" fails and "ab" passes.
    /// </summary>
    [Required]
    [StringLength(200, MinimumLength = 2, ErrorMessage = "Agent ID should  be between 2 and 200 characters")]
    public string AgentIdValue { get; set; }

    [Required]
    public string PublicKey { get; set; }
}
