/*
 * Orders deployment action definitions by a fixed list of builtin action types. The constructor
 * ranks the supplied definitions once and keys the ranks by each definition's runtime type.
 * Compare then only looks up those ranks, so at comparison time the order depends on the CLR type
 * of a definition, not on its ActionType.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Orchestration;
using Octopus.Core.Variables;

namespace CalvaDor.Web.Api.Actions
{
    public class BuiltinStepComparer : IComparer<IDeploymentActionDefinition>
    {
        readonly ConcurrentDictionary<Type, int> order;

        /// <summary>
        /// Expression-bodied, so every access builds a fresh list. A type's position in this list
        /// is the primary sort key.
        /// </summary>
        List<string> ActionTypeOrder => new List<string>
        {
            SpecialVariables.Action.Iis.ActionTypeName,
            SpecialVariables.Action.WindowsService.ActionTypeName,
            SpecialVariables.Action.Package.ActionTypeName,
            SpecialVariables.Action.Script.ActionTypeName,
            SpecialVariables.Action.Azure.WebAppActionTypeName,
            SpecialVariables.Action.Azure.CloudServiceActionTypeName,
            SpecialVariables.Action.Azure.ServiceFabricAppActionTypeName,
            SpecialVariables.Action.Azure.PowerShellActionTypeName,
            SpecialVariables.Action.Azure.ResourceGroupActionTypeName,
            SpecialVariables.Action.Azure.ServiceFabricPowerShellActionTypeName,
            SpecialVariables.Action.Docker.ActionTypeNameForNetwork,
            SpecialVariables.Action.Docker.ActionTypeNameForRun,
            SpecialVariables.Action.Docker.ActionTypeNameForStop,
            SpecialVariables.Action.Email.ActionTypeName,
            SpecialVariables.Action.HealthCheck.ActionTypeName,
            SpecialVariables.Action.Package.TransferPackageActionTypeName,
            SpecialVariables.Action.Manual.ActionTypeName,
            SpecialVariables.Action.JavaArchive.DeployActionTypeName,
            SpecialVariables.Action.Tomcat.DeployActionTypeName,
            SpecialVariables.Action.TomcatDeployCertificate.CertificateActionTypeName,
            SpecialVariables.Action.Tomcat.StateActionTypeName,
            SpecialVariables.Action.WildFly.DeployActionTypeName,
            SpecialVariables.Action.WildFly.CertificateActionTypeName,
            SpecialVariables.Action.WildFly.StateActionTypeName,
            SpecialVariables.Action.JavaKeystore.CertificateActionTypeName,
            SpecialVariables.Action.Vhd.ActionTypeName,
            SpecialVariables.Action.Certificate.ActionTypeName
        };

        public BuiltinStepComparer(IEnumerable<IDeploymentActionDefinition> builtinTemplateDefinitions)
        {
            var index = new HashSet<string>(ActionTypeOrder); //optimisation as the hashset lookup can be much quicker than a list scan
            // A definition whose ActionType is not in the list gets a rank one past the set's
            // size. Such definitions sort after all listed types and then alphabetically by
            // ActionType among themselves. The final position i becomes the stored order.
            // ToDictionary throws if two definitions share a runtime type.
            var orderings = builtinTemplateDefinitions
                .Select(obj => new {DefinitionItem = obj, OrderIndex = index.Contains(obj.ActionType) ? ActionTypeOrder.IndexOf(obj.ActionType) : (index.Count + 1)})
                .OrderBy(defData => defData.OrderIndex)
                .ThenBy(defData => defData.DefinitionItem.ActionType)
                .Select((defData, i) => new { Template =  defData, Index = i}) //incorporate the i in so we have a stable sort even when it doesn't exist in the index
                .OrderBy(x => x.Template.DefinitionItem.GetType())
                .ThenBy(x => x.Index)
                .ToDictionary(x => x.Template.DefinitionItem.GetType(), x => x.Index);

            order = new ConcurrentDictionary<Type, int>(orderings);
        }

        /// <summary>
        /// Compares the two looked-up ranks, so two definitions of the same type always compare
        /// equal.
        /// </summary>
        public int Compare(IDeploymentActionDefinition x, IDeploymentActionDefinition y)
        {
            return OrderFor(x).CompareTo(OrderFor(y));
        }

        int OrderFor(IDeploymentActionDefinition definition)
        {
            if (order.TryGetValue(definition.GetType(), out int definitionOrder))
                return definitionOrder;
            // Types the constructor never saw get the key count plus one. For example, when three
            // types were ranked 0 to 2, an unseen type gets 4, so it sorts last and compares equal
            // to any other unseen type.
            return order.Keys.Count + 1;
        }
    }
}
