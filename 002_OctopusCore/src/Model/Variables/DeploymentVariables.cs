/*
 * Represents a variable set owned by a deployment, stored in the shared VariableSet table with
 * owner type Deployment. The public constructor derives the set's database id from the deployment
 * id through VariableSetDatabaseId.DeriveFromOwnerId, then chains to the private constructor that
 * hands everything to the base class. Snapshots go back through that private constructor with a
 * caller-chosen id, and Audit builds an empty instance that PrepareForAudit fills from this one.
 */
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Releases;
using Octopus.Core.Serialization.AuditModel;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Data.Model;
using Octopus.Variables;

namespace Octopus.Core.Model.Variables
{
    [Table("VariableSet")]
    [SuppressMessage("Architecture", "OctoPrivateRules:AuditableClassesRequireFamilyConstructor")]
    public class DeploymentVariables : VariableSet, IAuditable<DeploymentVariables>, IDocument<VariableSetIdentifier>
    {
        protected DeploymentVariables()
        {
            //required for EF
        }

        [Newtonsoft.Json.JsonConstructor]
        protected DeploymentVariables(VariableCollection variables) : base(variables)
        {
            //required for version deserialization
        }

        public DeploymentVariables(SpaceId spaceId, DeploymentId ownerId, VariableCollection? variables = null) : this(VariableSetDatabaseId.DeriveFromOwnerId(ownerId.Value), spaceId, ownerId, variables) { }

        private DeploymentVariables(VariableSetIdentifier id, SpaceId spaceId, DeploymentId ownerId, VariableCollection? variables = null) : base(spaceId,
            VariableSetOwnerType.Deployment, ownerId.Value, id, variables)
        {

        }

        protected override VariableSet CreateSnapshotInstance(VariableSetIdentifier id)
        {
            // The base class holds the owner as the raw id value passed in by the constructors, so
            // it is turned back into a DeploymentId here before rebuilding.
            return new DeploymentVariables(id, SpaceId, OwnerId.ToDeploymentId(), Variables.ToVariableCollection());
        }

        public DeploymentVariables Audit()
        {
            // The parameterless constructor is used so the audit copy starts empty;
            // PrepareForAudit then populates it from this instance.
            var variables = new DeploymentVariables();
            variables.PrepareForAudit(this);
            return variables;
        }
    }
}
