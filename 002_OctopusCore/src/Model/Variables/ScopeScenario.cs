/*
 * Decides whether a variable's scope fits a deployment scenario. Tenant tag rules are checked
 * through TagTester, and all other fields through IsDefaultMatched. AppliesTo and Excludes differ
 * on fields the scenario lacks: AppliesTo checks such a rule against an empty value, while
 * Excludes ignores it.
 */
using System.Collections.Generic;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Variables
{
    public partial class ScopeScenario
    {
        readonly ScopeSpecification scenario;

        public ScopeScenario(ScopeSpecification scenario)
        {
            // A null specification becomes an empty one, so the lookups below never run on a null
            // scenario.
            this.scenario = scenario ?? new ScopeSpecification();
        }

        public ScopeScenario(ScopeSpecificationBuilder scenario) : this(scenario?.Build())
        {
        }

        /// <summary>
        /// Returns true as soon as one rule on a field the scenario has set to a non-null value
        /// fails to match; an empty scope never excludes.
        /// </summary>
        public bool Excludes(ScopeSpecification scope)
        {
            foreach (var rule in scope)
            {
                ScopeValue scenarioValue;
                if (scenario.TryGetValue(rule.Key, out scenarioValue) && scenarioValue != null)
                {
                    if (!IsMatched(rule, scenarioValue))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true only if every rule passes. A null value stored in the scenario skips that
        /// rule, and an empty scope applies to every scenario.
        /// </summary>
        public bool AppliesTo(ScopeSpecification scope)
        {
            foreach (var rule in scope)
            {
                var scenarioValue = scenario.ContainsKey(rule.Key) ? scenario[rule.Key] : new ScopeValue(new string[] { });
                if (scenarioValue == null)
                    continue;

                if (!IsMatched(rule, scenarioValue))
                {
                    return false;
                }
            }

            return true;
        }

        bool IsMatched(KeyValuePair<ScopeField, ScopeValue> rule, ScopeValue scenarioValue)
        {
            switch (rule.Key)
            {
                case ScopeField.TenantTag:
                    return IsTenantTagMatched(rule.Value, scenarioValue);
                default:
                    return IsDefaultMatched(rule.Value, scenarioValue);
            }
        }

        /// <summary>
        /// The scenario's tags feed the tester, and the rule's value holds the conditions checked
        /// against them.
        /// </summary>
        bool IsTenantTagMatched(ScopeValue ruleValue, ScopeValue scenarioValue)
        {
            var tagTester = new TagTester(scenarioValue);
            return tagTester.AreRulesSatisfied(ruleValue);
        }
    }
}
