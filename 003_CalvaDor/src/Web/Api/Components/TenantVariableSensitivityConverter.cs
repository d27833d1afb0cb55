/*
 * Keeps stored tenant variables in step when action template parameters change their sensitive
 * flag. The parameters marked sensitive before and after a save are compared by Id. Tenant
 * variables linked to parameters that are no longer sensitive are deleted. Variables linked to
 * newly sensitive parameters are rewritten with a sensitive value. All reads and writes go through
 * the single injected transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Util;
using Nevermore;

namespace CalvaDor.Web.Api.Components
{
    public class TenantVariableSensitivityConverter
    {
        readonly IRelationalTransaction transaction;
        
        public TenantVariableSensitivityConverter(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }
        
        public void EnsureVariablesHaveTheCorrectSensitivity(IEnumerable<ActionTemplateParameter> savedActionTemplateParameters, IEnumerable<ActionTemplateParameter> newActionTemplateParameters)
        {
            var usedToBeSensitive = savedActionTemplateParameters.Where(template => template.IsSensitive).ToArray();
            var isSensitiveNow = newActionTemplateParameters.Where(template => template.IsSensitive).ToArray();

            // Example: if A and B were sensitive before and B and C are sensitive now, C has
            // become sensitive and A has stopped, while B is left alone.
            var haveBecomeSensitive = isSensitiveNow
                .Except(usedToBeSensitive, TemplateEqualityComparer.TemplateComparer);

            var haveStoppedBeingSensitive = usedToBeSensitive.Except(isSensitiveNow, TemplateEqualityComparer.TemplateComparer);

            // A sensitive parameter missing from the new list also counts as no longer sensitive,
            // so its tenant variables are deleted. The two sets never share an Id, so no variable
            // is both deleted and converted.
            DeleteFormerlySensitiveVariables(haveStoppedBeingSensitive);
            ConvertToSensitiveVariables(haveBecomeSensitive);
        }

        private sealed class TemplateEqualityComparer : IEqualityComparer<ActionTemplateParameter>
        {
            public static IEqualityComparer<ActionTemplateParameter> TemplateComparer { get; } = new TemplateEqualityComparer();

            /// <summary>
            /// Two parameters match only when they have the same runtime type and Id. Two null Ids
            /// also count as equal, because string.Equals treats null and null as equal.
            /// </summary>
            public bool Equals(ActionTemplateParameter x, ActionTemplateParameter y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                if (x.GetType() != y.GetType()) return false;
                return string.Equals(x.Id, y.Id);
            }

            public int GetHashCode(ActionTemplateParameter obj)
            {
                // A null Id hashes to 0, which agrees with Equals treating two null Ids as the
                // same.
                return (obj.Id != null ? obj.Id.GetHashCode() : 0);
            }
        }

        void DeleteFormerlySensitiveVariables(IEnumerable<ActionTemplateParameter> usedToBeSensitive)
        {
            foreach (var variable in GetTenantVariablesForTemplates(usedToBeSensitive))
            {
                transaction.Delete(variable);
            }
        }

        void ConvertToSensitiveVariables(IEnumerable<ActionTemplateParameter> haveBecomeSensitive)
        {
            foreach (var variable in GetTenantVariablesForTemplates(haveBecomeSensitive))
            {
                // The existing raw value is kept and only the sensitivity flag changes, so the
                // stored value is wrapped rather than cleared.
                variable.Value = new PropertyValue(variable.Value.Value, isSensitive: true);
                transaction.Update(variable);
            }
        }

        IEnumerable<TenantVariable> GetTenantVariablesForTemplates(IEnumerable<ActionTemplateParameter> actionTemplateParameters)
        {
            // Variables are matched on VariableTemplateId against the parameters' Ids, which are
            // passed as one list parameter to the IN clause.
            return transaction.Query<TenantVariable>()
                .Where("[VariableTemplateId] IN @variableTemplateIds")
                .Parameter("variableTemplateIds", actionTemplateParameters.Select(v => v.Id))
                .Stream();
        }
    }
}
