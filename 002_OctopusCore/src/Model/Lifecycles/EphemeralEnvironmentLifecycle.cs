/*
 * Lifecycle variant tied to a parent deployment environment. Its description, both retention
 * policies and the parent environment ID live in one nested JsonColumn object instead of separate
 * properties. The public overrides carry NotMapped and read and write straight through to that
 * object. The public constructor sets the parent ID and uses the ephemeral-environment default
 * policies when none are passed in. The protected parameterless constructor is marked for JSON
 * deserialization, and Type always reports EphemeralEnvironment.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Lifecycles
{
    public class EphemeralEnvironmentLifecycle : LifecycleBase
    {
        /// <summary>
        /// Initialised inline, so it exists on both constructor paths before any override below
        /// reads or writes through it.
        /// </summary>
        JsonColumn Json { get; set; } = new JsonColumn();

#pragma warning disable 8618
        /// <summary>
        /// Warning 8618 (non-nullable member left uninitialised) is suppressed for the
        /// deserialization constructor, which assigns nothing itself.
        /// </summary>
        [JsonConstructor]
#pragma warning restore 8618
        protected EphemeralEnvironmentLifecycle() { }

        public EphemeralEnvironmentLifecycle(SpaceId spaceId, LifecycleId id, string name, string slug, ParentDeploymentEnvironment parentEnvironment, 
            ReleaseRetentionPolicy? releaseRetentionPolicy = null, TentacleRetentionPolicy? tentacleRetentionPolicy = null)
            : base(spaceId, id, name, slug)
        {
            Json.ParentEnvironmentId = parentEnvironment.Id.ToDeploymentEnvironmentId();
            // A null argument is replaced by the ephemeral-environment default. The tentacle
            // policy on the next line follows the same rule.
            Json.ReleaseRetentionPolicy = releaseRetentionPolicy ?? ReleaseRetentionPolicy.EphemeralEnvironmentDefault();
            Json.TentacleRetentionPolicy = tentacleRetentionPolicy ?? TentacleRetentionPolicy.EphemeralEnvironmentDefault();
        }

        /// <summary>
        /// The setter is empty, so any assignment is discarded and the getter keeps returning
        /// EphemeralEnvironment.
        /// </summary>
        public override LifecycleType Type { get => LifecycleType.EphemeralEnvironment; protected set { } }

        [NotMapped]
        public override string? Description { get => Json.Description; set => Json.Description = value; }
        [NotMapped]
        public override ReleaseRetentionPolicy ReleaseRetentionPolicy { get => Json.ReleaseRetentionPolicy; set => Json.ReleaseRetentionPolicy = value; }
        [NotMapped]
        public override TentacleRetentionPolicy TentacleRetentionPolicy { get => Json.TentacleRetentionPolicy; set => Json.TentacleRetentionPolicy = value; }

        [NotMapped]
        public DeploymentEnvironmentId ParentEnvironmentId { get => Json.ParentEnvironmentId; protected set => Json.ParentEnvironmentId = value; }
        
        /// <summary>
        /// The only public way to replace the parent environment ID after construction, because the
        /// property's setter is protected.
        /// </summary>
        public void ChangeParentEnvironmentIdForBentoImport(DeploymentEnvironmentId newParentEnvironmentId)
        {
            Json.ParentEnvironmentId = newParentEnvironmentId;
        }

        public class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string? Description { get; set; }
            public ReleaseRetentionPolicy ReleaseRetentionPolicy { get; set; } = null!;
            public TentacleRetentionPolicy TentacleRetentionPolicy { get; set; } = null!;
            public DeploymentEnvironmentId ParentEnvironmentId { get; set; } = null!;

            /// <summary>
            /// The two retention policies are copied through their own DeepClone, so the clone's
            /// policies are separate objects. ParentEnvironmentId and Description are assigned
            /// directly.
            /// </summary>
            public JsonColumn DeepClone()
            {
                return new JsonColumn
                {
                    ParentEnvironmentId = ParentEnvironmentId,
                    Description = Description,
                    ReleaseRetentionPolicy = ReleaseRetentionPolicy.DeepClone(),
                    TentacleRetentionPolicy = TentacleRetentionPolicy.DeepClone()
                };
            }
        }
    }
}
