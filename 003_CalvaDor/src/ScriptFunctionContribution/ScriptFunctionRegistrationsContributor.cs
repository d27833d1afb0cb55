/*
 * Gathers the script function registrations of the account type providers and deployment target
 * type providers that have a service message handler, and publishes them as one compact JSON
 * string variable. The constructor only builds a deferred query. Filtering, flattening and
 * serialization run once, on the first GetVariable call, through the Lazy field. A nested contract
 * resolver leaves a parameter's DependsOn out of the JSON when it is null.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Accounts;
using Octopus.Core.Features.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using Octopus.Variables;

namespace CalvaDor.ScriptFunctionContribution
{
    public class ScriptFunctionRegistrationsContributor : IScriptFunctionRegistrationsContributor
    {
        /// <summary>
        /// Variable name under which GetVariable publishes the JSON.
        /// </summary>
        public static string OctopusSashimiScriptFunctionsRegistration = "Octopus.Sashimi.ScriptFunctions.Registration";
        readonly Lazy<string> result;

        public ScriptFunctionRegistrationsContributor(AccountTypeRegistry accounts, IDeploymentTargetTypeRegistry deploymentTargets)
        {
            // The Where keeps only providers whose handler is non-null, so the next line can
            // safely use the null-forgiving operator.
            var results = from a in accounts.GetAllTypeProviders().Where(provider => provider.CreateAccountDetailsServiceMessageHandler != null)
                          from b in a.CreateAccountDetailsServiceMessageHandler!.ScriptFunctionRegistrations
                          select b;

            var deploymentTargetResults = from dt in deploymentTargets.GetAllTypeProviders().Where(provider => provider.CreateTargetServiceMessageHandler != null)
                                          from st in dt.CreateTargetServiceMessageHandler!.ScriptFunctionRegistrations
                                          select st;

            // Account registrations come first, then deployment target ones, and the JSON array
            // keeps that order.
            results = results.Concat(deploymentTargetResults);

            result = new Lazy<string>(() =>
            {
                var settings = Octopus.Core.Serialization.JsonSerialization.GetBasicWebResponseSerializerSettings();
                settings.ContractResolver = new ScriptFunctionsRegistrationContractResolver();
                //Don't need indenting on a package
                settings.Formatting = Formatting.None;
                return JsonConvert.SerializeObject(results, Formatting.None, settings);
            });
        }

        class ScriptFunctionsRegistrationContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // Only FunctionParameter.DependsOn gets this condition. For example, a parameter
                // whose DependsOn is null is written with no DependsOn key at all.
                if (property.DeclaringType == typeof(FunctionParameter) && property.PropertyName == nameof(FunctionParameter.DependsOn))
                {
                    property.ShouldSerialize = instance =>
                    {
                        var fieldInfo = (FunctionParameter)instance;
                        return fieldInfo.DependsOn != null;
                    };
                }

                return property;
            }
        }

        /// <summary>
        /// The first call runs the serialization, and later calls reuse the cached string.
        /// </summary>
        public VariableDeclaration GetVariable()
        {
            return new VariableDeclaration(
                OctopusSashimiScriptFunctionsRegistration,
                result.Value,
                VariableType.String,
                new ScopeSpecification(),
                null);
        }
    }
}
