/*
 * Deployment freeze override of the AutoScale kind, whose Reason and UserId are kept in a nested
 * JsonColumn object instead of their own mapped columns. The public constructor always passes
 * AutoScale as the override type, while the Newtonsoft constructor takes the type as deserialized.
 * Audit wraps the current instance in its audit record.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.DeploymentFreezes;

[GenerateIAuditable]
public partial class AutoScaleDeploymentFreezeOverride : DeploymentFreezeOverride, IAuditable<AutoScaleDeploymentFreezeOverrideAudit>, IAmExcludedFromAuditFilterDocumentTypes
{
    /// <summary>
    /// Starts as an empty column so the Reason and UserId getters can read it before any value has
    /// been assigned.
    /// </summary>
    protected JsonColumn Json { get; set; } = new();

    [JsonConstructor]
    AutoScaleDeploymentFreezeOverride(DeploymentFreezeOverrideId id, DeploymentId deploymentId, DeploymentFreezeOverrideType freezeOverrideType) : base(id, deploymentId, freezeOverrideType)
    {
        // Empty constructor for NewtonSoft
    }

    public AutoScaleDeploymentFreezeOverride(DeploymentFreezeOverrideId id, Deployment deployment, User user, string reason) : base(id, deployment, user, DeploymentFreezeOverrideType.AutoScale, reason)
    {
    }

    /// <summary>
    /// NotMapped keeps Entity Framework from mapping this as a column, so the value lives only in
    /// the JSON object.
    /// </summary>
    [NotMapped]
    public override string Reason
    {
        get => Json.Reason;
        protected set => Json.Reason = value;
    }

    [NotMapped]
    public override UserId? UserId
    {
        get => Json.UserId;
        protected set => Json.UserId = value;
    }

    public AutoScaleDeploymentFreezeOverrideAudit Audit()
    {
        return new AutoScaleDeploymentFreezeOverrideAudit(this);
    }

    protected internal class JsonColumn : IDeepCloneable<JsonColumn>
    {
        public string Reason { get; set; }
        public UserId? UserId { get; set; }

        public JsonColumn DeepClone()
        {
            // Builds a separate column object holding the same Reason and UserId values.
            return new JsonColumn { Reason = Reason, UserId = UserId };
        }
    }
}
