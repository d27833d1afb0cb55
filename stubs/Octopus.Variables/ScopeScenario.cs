// Stand-in for the Octopus.Variables library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Variables
{
    /// <summary>
    /// The situation variables are chosen for (this environment, this machine, ...). A variable's
    /// scope applies when, for every field it is scoped to, the scenario holds one of its values.
    /// Tenant tag rules ("TagSet/Tag") are met when every tag set named has one of its tags present.
    /// </summary>
    public class ScopeScenario
    {
        readonly ScopeSpecification scenario;

        public ScopeScenario(ScopeSpecification? scenario)
        {
            this.scenario = scenario ?? new ScopeSpecification();
        }

        public ScopeScenario(ScopeSpecificationBuilder? scenario) : this(scenario?.Build())
        {
        }

        /// <summary>True when a field the scenario sets rules the scope out; fields the scenario leaves unset never exclude.</summary>
        public bool Excludes(ScopeSpecification scope) => Excludes(scope, null);

        /// <summary>
        /// As <see cref="Excludes(ScopeSpecification)"/>, with tenant tags matched through the
        /// factory's tags, so a rule by canonical id meets a tag by canonical name and the reverse.
        /// </summary>
        public bool Excludes(ScopeSpecification scope, BaseTagTesterFactory? tagTesterFactory)
        {
            foreach (var rule in scope)
                if (scenario.TryGetValue(rule.Key, out var scenarioValue) && !IsMatched(rule.Key, rule.Value, scenarioValue, tagTesterFactory))
                    return true;
            return false;
        }

        public bool AppliesTo(ScopeSpecification scope) => AppliesTo(scope, null);

        /// <summary>
        /// As <see cref="AppliesTo(ScopeSpecification)"/>, with tenant tags matched through the
        /// factory's tags.
        /// </summary>
        public bool AppliesTo(ScopeSpecification scope, BaseTagTesterFactory? tagTesterFactory)
        {
            foreach (var rule in scope)
            {
                var scenarioValue = scenario.TryGetValue(rule.Key, out var value) ? value : new ScopeValue();
                if (!IsMatched(rule.Key, rule.Value, scenarioValue, tagTesterFactory))
                    return false;
            }

            return true;
        }

        static bool IsMatched(ScopeField field, ScopeValue ruleValue, ScopeValue scenarioValue, BaseTagTesterFactory? tagTesterFactory)
        {
            if (field != ScopeField.TenantTag)
                return ruleValue.Overlaps(scenarioValue);
            return tagTesterFactory == null
                ? AreTagRulesSatisfied(ruleValue, scenarioValue)
                : tagTesterFactory.For(scenarioValue).AreRulesSatisfied(ruleValue);
        }

        static bool AreTagRulesSatisfied(ScopeValue tagRules, ScopeValue tagsAvailable)
        {
            if (tagRules.Count == 0)
                return true;
            return tagRules.GroupBy(TagSetName, StringComparer.OrdinalIgnoreCase)
                .All(tagSet => tagSet.Any(tagsAvailable.Contains));
        }

        static string TagSetName(string canonicalTagName)
        {
            var slash = canonicalTagName.IndexOf('/');
            return slash < 0 ? canonicalTagName : canonicalTagName.Substring(0, slash);
        }
    }
}
