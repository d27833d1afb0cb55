using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Orca;

/// <summary>
/// A connection agent known to the server: the id the agent names itself by and the public key
/// it was registered with. One registration per agent id; the handlers enforce that.
/// </summary>
[Table("ConnectionAgentRegistration")]
public class ConnectionAgentRegistration : Aggregate, IDocument<ConnectionAgentRegistrationId>
{
    public ConnectionAgentRegistration(ConnectionAgentRegistrationId id, string agentIdValue, string publicKey)
    {
        Id = id;
        AgentIdValue = agentIdValue;
        PublicKey = publicKey;
    }

    public ConnectionAgentRegistrationId Id { get; private set; }

    public string AgentIdValue { get; private set; }

    public string PublicKey { get; private set; }

    /// <summary>
    /// A registration is named by the agent's id.
    /// </summary>
    [NotMapped]
    public string Name => AgentIdValue;
}
