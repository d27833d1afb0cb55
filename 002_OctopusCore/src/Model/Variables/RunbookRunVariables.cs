/*
 * Represents a variable set owned by a runbook run, stored in the shared VariableSet table with
 * owner type RunbookRun. Unlike the deployment variant, the owner is a plain string, and the
 * database id is derived from that string through VariableSetDatabaseId.DeriveFromOwnerId.
 * Snapshots are rebuilt through the private constructor with a caller-chosen id, and Audit builds
 * an empty instance that PrepareForAudit fills from this one.
 */
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Releases;
using Octopus.Core.Serialization.AuditModel;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables
{
    [Table("VariableSet")]
    [SuppressMessage("Architecture", "OctoPrivateRules:AuditableClassesRequireFamilyConstructor")]
    public class RunbookRunVariables : VariableSet, IAuditable<RunbookRunVariables>
    {
        protected RunbookRunVariables()
        {
            //required for EF
        }

        [Newtonsoft.Json.JsonConstructor]
        protected RunbookRunVariables(VariableCollection variables) : base(variables)
        {
            //required for version deserialization
        }

        public RunbookRunVariables(SpaceId spaceId, string ownerId, VariableCollection? variables = null) : this(VariableSetDatabaseId.DeriveFromOwnerId(ownerId), spaceId, ownerId, variables) { }

        private RunbookRunVariables(VariableSetIdentifier id, SpaceId spaceId, string ownerId, VariableCollection? variables = null) : base(spaceId,
            VariableSetOwnerType.RunbookRun, ownerId, id, variables)
        {

        }

        protected override VariableSet CreateSnapshotInstance(VariableSetIdentifier id)
        {
            // OwnerId is already a string here, so it passes straight through without conversion.
            return new RunbookRunVariables(id, SpaceId, OwnerId, Variables.ToVariableCollection());
        }

        public RunbookRunVariables Audit()
        {
            // The parameterless constructor is used so the audit copy starts empty;
            // PrepareForAudit then populates it from this instance.
            var variables = new RunbookRunVariables();
            variables.PrepareForAudit(this);
            return variables;
        }
    }
}
