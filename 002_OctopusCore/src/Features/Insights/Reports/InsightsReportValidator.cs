/*
 * Checks an InsightsReport with FluentValidation rules built once in the constructor. The rules
 * cover the name, the form of each ID and the caller's permission to view the projects and
 * channels it names, nested checks on each environment group, and that group names are unique.
 * They also check that the referenced project groups, projects, channels and tenants exist in the
 * current space, that untenanted reports carry no tenants or tenant tags, and that no environment
 * appears more than once across groups.
 */
using System.Linq;
using FluentValidation;
using Octopus.Core.Model;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Octopus.Core.Features.Insights.Reports.MessageContracts;

namespace Octopus.Core.Features.Insights.Reports
{
    public class InsightsReportValidator : AbstractValidator<InsightsReport>
    {
        public InsightsReportValidator(Lazy<ISpacePartition> spacePartition,
            IdExistenceChecker existenceChecker,
            IValidator<InsightsEnvironmentGroup> insightsEnvironmentGroupValidator,
            IOctopusQueryExecutor queryExecutor)
        {
            // The name is checked by the shared name rule with a limit of 200 characters, matching
            // the limit stated on the create command.
            RuleFor(r => r.Name).MustBeAValidName(200);

            // Each project and channel ID is checked for form, with a limit of 50, and the caller
            // must be allowed to view the project or channel it refers to; whether the referenced
            // records exist is checked separately below.
            RuleForEach(r => r.ProjectIds).MustBeAValidId(PermissionCheckUsingExistingProjectId.NoTenantContext, queryExecutor, 50);
            RuleForEach(r => r.ChannelIds).MustBeAValidId(PermissionCheckUsingExistingChannelId.Instance, queryExecutor, 50);
            // Each group is checked on its own by the injected group validator; the rules below
            // then compare groups with each other.
            RuleForEach(r => r.EnvironmentGroups).SetValidator(insightsEnvironmentGroupValidator);

            // Names are compared ignoring case, so "Prod" and "prod" clash; the first message is
            // for one duplicate name and the second for several.
            RuleFor(r => r.EnvironmentGroups)
                .MustHaveUniqueNamesIgnoreCase(
                    "Environment group name {0} is already in use by another group in this report. Environment group names must be unique.",
                    "Environment group names {0} are already in use by other groups in this report. Environment group names must be unique.");

            // spacePartition.Value is read while the constructor runs, so the space ID used for
            // every existence check is fixed when the validator is built.
            RuleFor(r => r.ProjectGroupIds)
                .MustHaveIdsThatExist(existenceChecker,
                    spacePartition.Value.GetSpaceId(),
                    "projectGroup");
            RuleFor(r => r.ProjectIds)
                .MustHaveIdsThatExist(existenceChecker,
                    spacePartition.Value.GetSpaceId(),
                    "project");
            RuleFor(r => r.ChannelIds)
                .MustHaveIdsThatExist(existenceChecker,
                    spacePartition.Value.GetSpaceId(),
                    "channel");
            RuleFor(r => r.TenantIds)
                .MustHaveIdsThatExist(existenceChecker,
                    spacePartition.Value.GetSpaceId(),
                    "tenant");

            // Only the untenanted mode is restricted here; in untenanted mode, a report with one
            // tenant and one tenant tag gets two separate failures, one on each property.
            RuleFor(r => r)
                .Custom((report, context) =>
                {
                    if (report.TenantMode == InsightsReportTenantMode.Untenanted)
                    {
                        if (report.TenantIds.Any())
                        {
                            context.AddFailure("TenantIds",
                                "Tenants can not be included in untenanted mode.");
                        }
                        if (report.TenantTagIds.Any())
                        {
                            context.AddFailure("TenantTagIds",
                                "Tenant tags can not be included in untenanted mode.");
                        }
                    }
                });

            // Environments are flattened across all groups and counted. For example, groups A {e1,
            // e2} and B {e2} give e2 a count of 2, and one failure is added no matter how many
            // environments repeat. An environment listed twice inside a single group fails as
            // well.
            RuleFor(r => r.EnvironmentGroups)
                .Custom((groups, context) =>
                {
                    var selectedEnvironments = groups
                        .SelectMany(g => g.Environments)
                        .Select(env => env)
                        .GroupBy(env => env)
                        .Where(g => g.Count() > 1);

                    if (selectedEnvironments.Any())
                    {
                        context.AddFailure("Environments can not be added to multiple groups.");
                    }
                });
        }
    }
}
