/*
 * Keeps stored tenant variables in step when action template parameters change sensitivity. The
 * saved and new parameter sets are each filtered to their sensitive members and compared by Id.
 * Tenant variables for parameters that are no longer sensitive are removed. Variables for newly
 * sensitive parameters keep their value, which is rewrapped as sensitive. Removals run before
 * conversions, and every store call is awaited one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Tenants
{
    public class TenantVariableSensitivityConverter
    {
        readonly IDocumentStore<TenantVariable, string> tenantStore;

        public TenantVariableSensitivityConverter(IDocumentStore<TenantVariable, string> tenantStore)
        {
            // Every query, remove and update below goes through the store returned by
            // AsUserWithAllPermissions.
            this.tenantStore = tenantStore.AsUserWithAllPermissions();
        }

        public async Task EnsureVariablesHaveTheCorrectSensitivity(IEnumerable<ActionTemplateParameter> savedActionTemplateParameters,
                                                                                IEnumerable<ActionTemplateParameter> newActionTemplateParameters, 
                                                                                CancellationToken cancellationToken)
        {
            var previouslySensitive = savedActionTemplateParameters.Where(template => template.IsSensitive()).ToArray();
            var currentlySensitive = newActionTemplateParameters.Where(template => template.IsSensitive()).ToArray();

            // Except keeps one entry per Id. For example, saved {A,B} and new {B,C} give
            // usedToBeSensitive {A} and haveBecomeSensitive {C}. A parameter dropped entirely from
            // the new set also lands in usedToBeSensitive.
            var usedToBeSensitive = previouslySensitive.Except(currentlySensitive, TemplateEqualityComparer.TemplateComparer);
            var haveBecomeSensitive = currentlySensitive.Except(previouslySensitive, TemplateEqualityComparer.TemplateComparer);

            await DeleteFormerlySensitiveVariables(usedToBeSensitive, cancellationToken);
            await ConvertToSensitiveVariables(haveBecomeSensitive, cancellationToken);
        }

        async Task DeleteFormerlySensitiveVariables(IEnumerable<ActionTemplateParameter> usedToBeSensitive, CancellationToken cancellationToken)
        {
            var variablesToDelete = GetTenantVariablesForTemplates(usedToBeSensitive);
            foreach (var variable in variablesToDelete)
            {
                await tenantStore.Remove(variable, cancellationToken);
            }
        }

        async Task ConvertToSensitiveVariables(IEnumerable<ActionTemplateParameter> haveBecomeSensitive, CancellationToken cancellationToken)
        {
            var variablesToChange = GetTenantVariablesForTemplates(haveBecomeSensitive);
            foreach (var variable in variablesToChange)
            {
                // Keeps the existing raw value and only sets the sensitive flag.
                var sensitiveValue = new Octopus.Variables.PropertyValue(variable.Value.Value, true);
                variable.ChangeValue(sensitiveValue);
                await tenantStore.Update(variable, cancellationToken);
            }
        }

        TenantVariable[] GetTenantVariablesForTemplates(IEnumerable<ActionTemplateParameter> actionTemplateParameters)
        {
            var variableTemplateIds = actionTemplateParameters.Select(v => v.Id);
            // The query is materialized so the loops can remove or update rows while iterating. An
            // empty parameter list matches no variables.
            return tenantStore.Query().Where(tv => variableTemplateIds.Contains(tv.VariableTemplateId)).ToArray();
        }
        
        /// <summary>
        /// Two parameters are equal when they share a runtime type and an ordinal-equal Id. A null
        /// Id hashes to 0, which stays consistent with Equals.
        /// </summary>
        sealed class TemplateEqualityComparer : IEqualityComparer<ActionTemplateParameter>
        {
            public static IEqualityComparer<ActionTemplateParameter> TemplateComparer { get; } = new TemplateEqualityComparer();
            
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
                return obj.Id?.GetHashCode() ?? 0;
            }
        }
    }
}
