/*
 * Combines a value check and a scope check into one decision on whether a stored tenant variable
 * needs updating.
 */
namespace Octopus.Core.Features.Tenants.Variables
{
    public class UpdateAnalysis
    {
        readonly ValueAnalysis valueAnalysis;
        readonly ScopeAnalysis scopeAnalysis;
        public UpdateAnalysis(ValueAnalysis valueAnalysis, ScopeAnalysis scopeAnalysis)
        {
            this.valueAnalysis = valueAnalysis;
            this.scopeAnalysis = scopeAnalysis;
        }

        public bool ShouldUpdate => ShouldUpdateValue || ShouldUpdateScope;

        /// <summary>
        /// This requires a posted, non-empty value that differs from the stored one and is not an
        /// unchanged sensitive value; a scope change alone still makes ShouldUpdate true.
        /// </summary>
        public bool ShouldUpdateValue => valueAnalysis.PostedValueResourceExists
            && !valueAnalysis.PostedValueIsEmpty
            && valueAnalysis.PostedValueIsDifferentFromExisting && !valueAnalysis.SensitiveValueIsUnchanged;

        public bool ShouldUpdateScope => scopeAnalysis.ScopeIsDifferent;
    }
}
