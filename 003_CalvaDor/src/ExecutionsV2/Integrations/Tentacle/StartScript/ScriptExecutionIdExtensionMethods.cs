/*
 * Turns a ScriptExecutionId into a Tentacle ScriptTicket holding the same Value unchanged.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript
{
    public static class ScriptExecutionIdExtensionMethods
    {
        public static ScriptTicket UseScriptExecutionIdAsScriptTicket(this ScriptExecutionId scriptExecutionId)
        {
            return new ScriptTicket(scriptExecutionId.Value);
        }
    }
}
