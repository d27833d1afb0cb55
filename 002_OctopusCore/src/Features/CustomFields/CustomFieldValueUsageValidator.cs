/*
 * Turns a set of custom field value usages into user-facing validation failures, so callers can
 * either block a removal or just ask whether anything still refers to the values. Both public
 * methods build the same failure list through FailuresFromUsages. They differ only in what they do
 * with a non-empty list: one throws it as a ValidationException, the other returns a bool. Each
 * failure has an empty property name, so its message is not tied to a single input field.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.CustomFields
{
    public static class CustomFieldValueUsageValidator
    {
        /// <summary>
        /// Used where a removal must be blocked. It returns normally when no category and no
        /// project holds a usage.
        /// </summary>
        public static void AssertCustomFieldsAreNotInUse(CustomFieldValueUsages customFieldValueUsages)
        {
            var failures = FailuresFromUsages(customFieldValueUsages);

            if (failures.Any())
            {
                throw new ValidationException(new ValidationResult(failures));
            }
        }

        public static bool IsInUse(CustomFieldValueUsages customFieldValueUsages)
        {
            var failures = FailuresFromUsages(customFieldValueUsages);
            return failures.Any();
        }

        /// <summary>
        /// Adds at most one failure per named category, and only when that category's list is
        /// non-empty. Names are joined with a comma and a space, so TenantNames of Alpha and Beta
        /// gives a message ending in "Tenants: Alpha, Beta".
        /// </summary>
        private static List<ValidationFailure> FailuresFromUsages(CustomFieldValueUsages customFieldValueUsages)
        {
            var failures = new List<ValidationFailure>();

            if (customFieldValueUsages.TenantNames.Any())
            {
                failures.Add(new ValidationFailure(string.Empty, "A custom field value you have attempted to remove is in use in the following Tenants: " + string.Join(", ", customFieldValueUsages.TenantNames)));
            }

            if (customFieldValueUsages.MachineNames.Any())
            {
                failures.Add(new ValidationFailure(string.Empty, "A custom field value you have attempted to remove is in use in the following Deployment Targets: " + string.Join(", ", customFieldValueUsages.MachineNames)));
            }

            if (customFieldValueUsages.AccountNames.Any())
            {
                failures.Add(new ValidationFailure(string.Empty, "A custom field value you have attempted to remove is in use in the following Accounts: " + string.Join(", ", customFieldValueUsages.AccountNames)));
            }

            if (customFieldValueUsages.CertificateNames.Any())
            {
                failures.Add(new ValidationFailure(string.Empty, "A custom field value you have attempted to remove is in use in the following Certificates: " + string.Join(", ", customFieldValueUsages.CertificateNames)));
            }

            if (customFieldValueUsages.InsightsReportNames.Any())
            {
                failures.Add(new ValidationFailure(string.Empty, "A custom field value you have attempted to remove is in use in the following Insights Reports: " +
                                                                 string.Join(", ", customFieldValueUsages.InsightsReportNames)));
            }

            if (customFieldValueUsages.LibraryVariableSetNames.Any())
            {
                failures.Add(new ValidationFailure(string.Empty, "A custom field value you have attempted to remove is in use in the following Library Variable Sets: " +
                                                                 string.Join(", ", customFieldValueUsages.LibraryVariableSetNames)));
            }

            // Every entry in ProjectUsages yields its own failure, even when none of the flags or
            // lists below is set. In that case the message ends right after the project name and
            // colon.
            foreach (var (projectId, usage) in customFieldValueUsages.ProjectUsages)
            {
                var usedWhere = new List<string>();
                if (usage.IsUsedInVariableSet) usedWhere.Add("Used in Variables");
                if (usage.IsUsedInDeploymentProcess) usedWhere.Add("Used in Deployment Process");
                if (usage.ChannelNames.Any())
                {
                    usedWhere.Add("Used in Channels: " + string.Join(", ", usage.ChannelNames));
                }

                if (usage.RunbookNames.Any())
                {
                    usedWhere.Add("Used in Runbooks: " + string.Join(", ", usage.RunbookNames));
                }

                // The parts are joined with a full stop, so a project used in variables and in
                // runbook R1 reads "Used in Variables. Used in Runbooks: R1".
                failures.Add(new ValidationFailure(string.Empty, $"A custom field value you have attempted to remove is in use in Project {usage.ProjectName}: " + string.Join(". ", usedWhere)));
            }

            return failures;
        }
    }
}
