/*
 * Builds token account details from a "create-tokenaccount" service message. It also registers a
 * script function that emits that message with name, token and updateIfExisting parameters.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;

namespace Octopus.Core.Accounts
{
    public class CreateTokenAccountDetailsServiceMessageHandler : ICreateAccountDetailsServiceMessageHandler
    {
        public string AuditEntryDescription => "Token Account";
        public string ServiceMessageName => "create-tokenaccount";

        public AccountDetails CreateAccountDetails(IDictionary<string, string> messageProperties, ITaskLog taskLog)
        {
            // Only the "token" property is read. The ?. operator leaves the token null when no
            // value is returned, instead of wrapping null as a sensitive string.
            return new TokenAccountDetails(messageProperties.GetValueOrNull("token")?.ToSensitiveString());
        }

        /// <summary>
        /// The message name is repeated as a literal here and must stay equal to ServiceMessageName
        /// for the function's messages to reach this handler.
        /// </summary>
        public IEnumerable<ScriptFunctionRegistration> ScriptFunctionRegistrations { get; } = new List<ScriptFunctionRegistration>
        {
            new ScriptFunctionRegistration("OctopusTokenAccount", "Create an Octopus Token Account", "create-tokenaccount", new Dictionary<string, FunctionParameter>()
            {
                {"name", new FunctionParameter()},
                {"token", new FunctionParameter()},
                {"updateIfExisting", new FunctionParameter(type: ParameterType.Bool)}
            })
        };
    }
}
