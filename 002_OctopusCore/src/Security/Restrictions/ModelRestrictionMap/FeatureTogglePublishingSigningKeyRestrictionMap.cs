/*
 * Restricts four signing-key document types, each keyed by RegisteredSigningKeyId, to system
 * configurators. Each class is a system-level restriction definition whose only override passes
 * the builder through SystemConfiguratorsOnly. No class adds per-document checks or scoping, so
 * all four behave identically apart from the model type they register.
 */
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Signing.MessageContracts;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    /// <summary>
    /// The constructors in these four classes are empty, so no state is shared and the builder call
    /// is all that happens.
    /// </summary>
    public class FeatureTogglePublishingSigningKeyRestrictionMap : SystemDocumentRestrictionDefinition<FeatureTogglePublishingSigningKey, RegisteredSigningKeyId>
    {
        public FeatureTogglePublishingSigningKeyRestrictionMap()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<FeatureTogglePublishingSigningKey, RegisteredSigningKeyId> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsOnly();
        }
    }

    public class SupportLinkPublishingSigningKeyRestrictionMap : SystemDocumentRestrictionDefinition<SupportLinkPublishingSigningKey, RegisteredSigningKeyId>
    {
        public SupportLinkPublishingSigningKeyRestrictionMap()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<SupportLinkPublishingSigningKey, RegisteredSigningKeyId> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsOnly();
        }
    }

    /// <summary>
    /// The class name and its model type, AIProxySigningKey, differ in wording, so search for both
    /// when tracing who uses this restriction.
    /// </summary>
    public class AIRouterSigningKeyRestrictionMap : SystemDocumentRestrictionDefinition<AIProxySigningKey, RegisteredSigningKeyId>
    {
        public AIRouterSigningKeyRestrictionMap()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<AIProxySigningKey, RegisteredSigningKeyId> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsOnly();
        }
    }

    /// <summary>
    /// The generic RegisteredSigningKey document uses the same key type and the same
    /// configurator-only rule as the three specific keys above.
    /// </summary>
    public class RegisteredSigningKeyRestrictionMap : SystemDocumentRestrictionDefinition<RegisteredSigningKey, RegisteredSigningKeyId>
    {
        public RegisteredSigningKeyRestrictionMap()
        {
        }

        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<RegisteredSigningKey, RegisteredSigningKeyId> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsOnly();
        }
    }
}
