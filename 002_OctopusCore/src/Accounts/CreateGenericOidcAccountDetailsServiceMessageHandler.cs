/*
 * Turns the properties of a "create-genericoidcaccount" service message into generic OIDC account
 * details. It also publishes a matching script function so scripts can send that message. The
 * nested constants are shared by the parsing and the registration, so the property keys the
 * handler reads always match the parameter names the function declares. Only the audience and
 * tenanted-subject flag are read here; the other declared parameters are left to the code that
 * dispatches the message.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;

namespace Octopus.Core.Accounts
{
    class CreateGenericOidcAccountDetailsServiceMessageHandler : ICreateAccountDetailsServiceMessageHandler
    {
        /// <summary>
        /// The attribute and nested Oidc names are the exact property keys expected in the message
        /// dictionary; renaming one changes both the script parameter and the key that is read.
        /// </summary>
        internal static class CreateGenericOidcAccountServiceMessagePropertyNames
        {
            public const string CreateAccountName = "create-genericoidcaccount";
            public const string NameAttribute = "name";
            public const string UpdateIfExistingAttribute = "updateIfExisting";

            public static class Oidc
            {
                public const string Audience = "audience";
                public const string TenantedSubjectGeneration = "tenantedSubjectGeneration";
            }
        }
        
        public string AuditEntryDescription => "Generic Oidc account";
        public string ServiceMessageName => CreateGenericOidcAccountServiceMessagePropertyNames.CreateAccountName;

        public AccountDetails CreateAccountDetails(IDictionary<string, string> properties, ITaskLog taskLog)
        {
            // TryGetValue leaves audience null when the key is absent; that null becomes an empty
            // string when the details are built.
            properties.TryGetValue(CreateGenericOidcAccountServiceMessagePropertyNames.Oidc.Audience, out var audience);
            properties.TryGetValue(CreateGenericOidcAccountServiceMessagePropertyNames.Oidc.TenantedSubjectGeneration, out var tenantedSubjectGenerationString);
            // A missing value or one that bool.TryParse rejects, such as "yes" or "1", leaves the
            // flag false; "True" and "false" parse regardless of case.
            if (!bool.TryParse(tenantedSubjectGenerationString, out var tenantedSubjectGeneration))
                tenantedSubjectGeneration = false;
            
            // The details start with an empty dictionary and empty deployment and health-check
            // subject key lists, so no subject keys come from the message.
            return new GenericOidcAccountDetails(new Dictionary<string, string>())
            {
                Audience = audience ?? "",
                DeploymentSubjectKeys = Enumerable.Empty<string>(),
                HealthCheckSubjectKeys = Enumerable.Empty<string>()
            };
        }

        /// <summary>
        /// Parameters without an explicit type use FunctionParameter's default, while the
        /// tenanted-subject flag and updateIfExisting are declared Bool.
        /// </summary>
        public IEnumerable<ScriptFunctionRegistration> ScriptFunctionRegistrations { get; } = new List<ScriptFunctionRegistration>
        {
            new ScriptFunctionRegistration("OctopusGenericOidcAccount", "Creates a new Generic Oidc Account.", CreateGenericOidcAccountServiceMessagePropertyNames.CreateAccountName, new Dictionary<string, FunctionParameter>(){
                {CreateGenericOidcAccountServiceMessagePropertyNames.NameAttribute, new FunctionParameter()},
                {CreateGenericOidcAccountServiceMessagePropertyNames.Oidc.Audience, new FunctionParameter()},
                {CreateGenericOidcAccountServiceMessagePropertyNames.Oidc.TenantedSubjectGeneration, new FunctionParameter(type: ParameterType.Bool)},
                {CreateGenericOidcAccountServiceMessagePropertyNames.UpdateIfExistingAttribute, new FunctionParameter(type: ParameterType.Bool)}
            })
        };
    }
}
