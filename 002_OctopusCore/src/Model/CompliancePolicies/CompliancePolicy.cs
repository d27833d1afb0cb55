/*
 * Models a compliance policy that can be version controlled. Its scope and conditions are held as
 * Rego text, and its other fields are edited through the Change methods. Publish takes the current
 * state, adds a version label, timestamp, git commit and allocated id supplied by the caller, and
 * returns a CompliancePolicyVersion snapshot. ForLinting passes the slug and both Rego strings to
 * a linting shape. Empty returns a placeholder whose only non-null parts are a blank scope and
 * blank conditions, so reading their Rego on it does not throw.
 */
using System;
using Octopus.Core.Features.CompliancePolicies;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.CompliancePolicies
{
    [CanBeVersionControlled]
    public class CompliancePolicy : Aggregate, IDocument<CompliancePolicyIdentifier>, ICanChangeSlug
    {
        public CompliancePolicy(
            CompliancePolicyIdentifier id,
            string name,
            string slug,
            string description,
            CompliancePolicyViolationAction violationAction,
            CompliancePolicyScope scope, 
            CompliancePolicyConditions conditions,
            string violationReason)
        {
            Id = id;
            Name = name;
            Slug = slug;
            Description = description;
            ViolationAction = violationAction;
            Scope = scope;
            Conditions = conditions;
            ViolationReason = violationReason;
        }

        public CompliancePolicyIdentifier Id { get; private set; }
        public string Name { get; private set; }
        public string Slug { get; private set; }
        public string Description { get; private set; }
        public CompliancePolicyViolationAction ViolationAction { get; private set; }
        public CompliancePolicyScope Scope { get; private set; }
        public CompliancePolicyConditions Conditions { get; private set; }
        public string ViolationReason { get; private set; }

        public void ChangeSlug(string slug) => Slug = slug;
        public void ChangeName(string name) => Name = name;
        public void ChangeDescription(string description) => Description = description;
        public void ChangeConditionsRego(string rego) => Conditions = new CompliancePolicyConditions(rego);
        public void ChangeScopeRego(string rego) => Scope = new CompliancePolicyScope(rego);

        public void ChangeViolationReason(string reason) => ViolationReason = reason;

        /// <summary>
        /// While the action is still null, setting it to Default is ignored, so an unset action
        /// does not become an explicit Default. Any other value is always stored, and once the
        /// action is set, Default is stored too.
        /// </summary>
        public void ChangeViolationAction(CompliancePolicyViolationAction violationAction)
        {
            if (ViolationAction is null && violationAction == CompliancePolicyViolationAction.Default)
            {
                return;
            }

            ViolationAction = violationAction;
        }

        public LintingCompliancePolicy ForLinting()
        {
            return new LintingCompliancePolicy(Slug, Scope.Rego, Conditions.Rego);
        }

        /// <summary>
        /// Converts the identifier's GitRef to a named ref and stores it alongside the commit. A
        /// null ViolationAction is published as Default, so the snapshot always carries an action.
        /// </summary>
        public CompliancePolicyVersion Publish(string version, DateTimeOffset timestamp, GitCommit gitCommit, CompliancePolicyVersionId allocatedId)
        {
            return new CompliancePolicyVersion(
                allocatedId,

                Slug,
                version,
                timestamp,
                
                Id.GitRef.Value.ToGitNamedRef(),
                gitCommit,
                
                Name,
                Description,
                ViolationReason,
                ViolationAction ?? CompliancePolicyViolationAction.Default,
                
                Scope.Rego,
                Conditions.Rego
            );
        }

        /// <summary>
        /// Every field except Scope and Conditions is null here, so anything that reads Id, for
        /// example Publish, cannot be used on this placeholder.
        /// </summary>
        public static CompliancePolicy Empty()
        {
            return new CompliancePolicy(null!, null!, null!, null!, null!, new CompliancePolicyScope(""), new CompliancePolicyConditions(""), null!);
        }
    }
}
