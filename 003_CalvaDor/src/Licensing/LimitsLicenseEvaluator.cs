/*
 * Checks a license's usage limits against the counts in an evaluation context and reports the
 * first limit that is exceeded.
 */
using Octopus.Shared.Util;

namespace CalvaDor.Licensing
{
    public class LimitsLicenseEvaluator : ILicenseEvaluator
    {
        private readonly LicenseLimitDetails limits;

        public LimitsLicenseEvaluator(LicenseLimitDetails limits)
        {
            this.limits = limits;
        }

        public ComplianceCheckResult Evaluate(LicenseEvaluationContext context)
        {
            string noncomplianceMessage;

            // The && chain short-circuits, so limits are checked in the order project, machine,
            // user, node, and noncomplianceMessage keeps the message of the first one exceeded.
            // For example, a project limit of 5 with 6 enabled projects stops here and machines
            // are never checked.
            if (IsWithinLimit("project", limits.ProjectLimit, context.NumberOfProjects, out noncomplianceMessage)
            &&  IsWithinLimit("machine", limits.MachineLimit, context.NumberOfMachines, out noncomplianceMessage)
            &&  IsWithinLimit("user", limits.UserLimit, context.NumberOfUsers, out noncomplianceMessage)
            &&  IsWithinLimit("node", limits.NodeLimit, context.NumberOfNodes, out noncomplianceMessage))
            {
                return ComplianceCheckResult.Compliant();
            }
            return ComplianceCheckResult.NonCompliant(noncomplianceMessage);
        }

        bool IsWithinLimit(string limitedItem, int? limit, int current, out string noncomplianceMessage)
        {
            // A null limit means unlimited. Being exactly at the limit still counts as within it,
            // so 5 of 5 passes.
            if (limit == null || current <= limit)
            {
                noncomplianceMessage = null;
                return true;
            }

            // Each noun is built from the item name with its own count: the limit for the first
            // and the current total for the second.
            noncomplianceMessage = string.Format(
                "You are using the {0} version of Octopus Deploy, which only allows {1} active {2}. You currently have {3} active {4}.",
                limits.Edition, limit, limitedItem.Plural(limit.Value), current, limitedItem.Plural(current));
            return false;
        }
    }
}
