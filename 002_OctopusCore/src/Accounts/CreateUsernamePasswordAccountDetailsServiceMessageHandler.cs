/*
 * Builds username/password account details from a "create-userpassaccount" service message. It
 * also registers a script function that emits that message with name, username, password and
 * updateIfExisting parameters.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;

namespace Octopus.Core.Accounts
{
    public class CreateUsernamePasswordAccountDetailsServiceMessageHandler : ICreateAccountDetailsServiceMessageHandler
    {
        public string AuditEntryDescription => "UserPass Account";
        public string ServiceMessageName => "create-userpassaccount";

        public AccountDetails CreateAccountDetails(IDictionary<string, string> messageProperties, ITaskLog taskLog)
        {
            // The username is stored as plain text and the password is wrapped as a sensitive
            // string. When no password value is returned, the ?. operator keeps Password null
            // rather than wrapping it.
            return new UsernamePasswordAccountDetails
            {
                Username = messageProperties.GetValueOrNull("username"),
                Password = messageProperties.GetValueOrNull("password")?.ToSensitiveString()
            };
        }

        /// <summary>
        /// The "username" and "password" parameter names must match the keys read in
        /// CreateAccountDetails, and the message literal must equal ServiceMessageName.
        /// </summary>
        public IEnumerable<ScriptFunctionRegistration> ScriptFunctionRegistrations { get; } = new List<ScriptFunctionRegistration>
        {
            new("OctopusUserPassAccount", "Create an Octopus Username Password Account", "create-userpassaccount", new Dictionary<string, FunctionParameter>(){
                {"name", new FunctionParameter()},
                {"username", new FunctionParameter()},
                {"password", new FunctionParameter()},
                {"updateIfExisting", new FunctionParameter(type: ParameterType.Bool)}
            }) 
        };
    }
}
