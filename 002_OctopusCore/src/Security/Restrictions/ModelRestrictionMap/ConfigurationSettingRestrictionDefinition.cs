/*
 * Controls system-level configuration settings through a custom restriction. Seeing the type needs
 * ConfigureServer, and reading or updating a single setting also needs that setting's own
 * RequiredPermission when one is set. ConfigurationSettingRestriction decides type access and
 * updates. ConfigurationSettingsRestrictionFilter applies the same two-part rule to per-document
 * reads, working in memory through ShouldInclude.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Octopus.Core.Diagnostics;
    using Octopus.Core.Features.Configuration.Server.MessageContracts;
    using Octopus.Core.Model.Users;
    using Octopus.Core.RelationalStorage;
    using Octopus.Core.Resources;
    using Octopus.Core.Security;
    using Octopus.Core.Security.Permissions;
    using Octopus.Core.Security.Restrictions;
    using CalvaDor.MessageContracts;

    public class ConfigurationSettingRestrictionDefinition : SystemDocumentRestrictionDefinition<ConfigurationSetting, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ConfigurationSetting, string> restrictionBuilder)
        {
            // A custom restriction is used because the permission a setting needs varies from one
            // setting to the next.
            return restrictionBuilder.AddCustomRestriction<ConfigurationSettingRestriction>();
        }
    }

    public class ConfigurationSettingRestriction : SystemDocumentRestriction<ConfigurationSetting>
    {
        public override IRestrictionFilter<ConfigurationSetting, ISystemPartitionPrincipal> CanViewFilters =>
            new ConfigurationSettingsRestrictionFilter();

        public override RestrictionResult CanViewDocumentType(ISystemPartitionPrincipal principal) =>
            principal.HasPermission(Permission.ConfigureServer);

        public override RestrictionResult CanUpdate(
            ConfigurationSetting model,
            ISystemPartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            var canViewAllConfiguration = principal.HasPermission(Permission.ConfigureServer);
            // With no RequiredPermission, ConfigureServer alone decides. For example, a setting
            // requiring permission X is refused to a principal who holds ConfigureServer but lacks
            // X.
            var canUpdateConfiguration = model.RequiredPermission.HasValue
                ? principal.HasPermission(model.RequiredPermission.Value)
                : RestrictionResult.Allow();

            // Both results are joined with And, so a refusal from either check is kept.
            return canViewAllConfiguration.And(canUpdateConfiguration);
        }
    }

    public class
        ConfigurationSettingsRestrictionFilter : ISystemPartitionRestrictionFilter<ConfigurationSetting>
    {
        public System.Linq.Expressions.Expression<Func<ConfigurationSetting, bool>> CreateExpressionFilterConditionFor(
            ISystemPartitionPrincipal principal,
            IQueryFactory queryFactory)
        {
            throw new NotImplementedException(
                "This restriction filter is not designed to load data from the database. If this is required, an expression filter will be required.");
        }

        public RestrictionResult ShouldInclude(
            ConfigurationSetting model,
            ISystemPartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // Uses the system-level permission check here, unlike the HasPermission call used for
            // the type and update checks.
            var canViewAllConfiguration = principal.HasSystemPermission(Permission.ConfigureServer).ToRestrictionResult();
            // Settings with a RequiredPermission stay hidden from principals lacking it, even
            // those holding ConfigureServer.
            var canUpdateConfiguration = model.RequiredPermission.HasValue
                ? principal.HasPermission(model.RequiredPermission.Value)
                : RestrictionResult.Allow();

            return canViewAllConfiguration.And(canUpdateConfiguration);
        }
    }
}
