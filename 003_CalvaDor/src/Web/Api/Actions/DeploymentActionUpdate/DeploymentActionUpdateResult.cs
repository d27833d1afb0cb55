/*
 * Result types for updating a deployment action, each tied to an action id. Callers branch on
 * IsSuccess, which each subclass fixes. SuccessResult reports true. ManualMergeRequiredResult,
 * with per-property reasons, and RemovedPackageReferenceInUseResult, with its usages, both report
 * false.
 */
using System.Collections.Generic;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Actions.DeploymentActionUpdate
{
    public abstract class DeploymentActionUpdateResult
    {
        public abstract bool IsSuccess { get; }

        protected DeploymentActionUpdateResult(string actionId)
        {
            ActionId = actionId;
        }

        public string ActionId { get; set; }
    }

    public class ManualMergeRequiredResult : DeploymentActionUpdateResult
    {
        /// <summary>
        /// Holds the list passed in rather than a copy, so later changes made by the caller show
        /// through.
        /// </summary>
        public List<PropertyReason> Reasons { get; set; }

        public ManualMergeRequiredResult(string actionId, List<PropertyReason> reasons) : base(actionId)
        {
            Reasons = reasons;
        }

        public override bool IsSuccess => false;
    }

    public class PropertyReason
    {
        public string PropertyName { get; }
        /// <summary>
        /// Both values are get-only and set once in the constructor.
        /// </summary>
        public string Reason { get; }

        public PropertyReason(string propertyName, string reason)
        {
            PropertyName = propertyName;
            Reason = reason;
        }
    }

    public class RemovedPackageReferenceInUseResult : DeploymentActionUpdateResult
    {
        public RemovedPackageReferenceInUseResult(string actionId, IEnumerable<ActionUpdateRemovedPackageUsage> usages) : base(actionId)
        {
            // The usages are copied into a new list at construction, and a null sequence makes the
            // List constructor throw ArgumentNullException.
            Usages = new List<ActionUpdateRemovedPackageUsage>(usages);
        }

        public ICollection<ActionUpdateRemovedPackageUsage> Usages { get; }

        public override bool IsSuccess => false;
    }

    public class SuccessResult : DeploymentActionUpdateResult
    {
        public SuccessResult(string actionId) : base(actionId)
        {
        }

        public override bool IsSuccess => true;
    }
}
