/*
 * Models an ephemeral deployment environment that is created from a parent environment and tracks,
 * for each connected project, a status, the runbook runs driving provisioning and deprovisioning,
 * any failure details and the date it was connected. The state specific to this type sits in a
 * nested JsonColumn, and the overridden properties read and write through it. Each project
 * transition checks the project's current status against an allowed list in
 * ValidateProjectStatusChange. It then replaces that project's immutable detail record through
 * AddOrUpdateProjectDetail and usually raises a domain event. Calling Deprovision moves the
 * environment into its Deprovisioning state, which blocks connecting and provisioning. The
 * environment-deprovisioned event fires once every tracked project has reached Deprovisioned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization.AuditModel;
using Octopus.Core.Serialization.ExportModel;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;

namespace Octopus.Core.Model.Environments
{
    [DisplayName("Ephemeral Environment")]
    public class EphemeralDeploymentEnvironment : DeploymentEnvironmentBase, IAuditable<EphemeralDeploymentEnvironmentAudit>
    {
        /// <summary>
        /// Backing store for every [NotMapped] property below. Its initializers give a new instance
        /// an empty project dictionary, an empty parent id and the default deprovisioning rule.
        /// </summary>
        private JsonColumn Json { get; set; } = new JsonColumn();

        /// <summary>
        /// Used by Newtonsoft.Json when rebuilding an instance; it raises no created event.
        /// ParentEnvironmentId is written through Json, so it stays a non-null empty string until
        /// deserialization fills it.
        /// </summary>
        [JsonConstructor]
        protected EphemeralDeploymentEnvironment()
        {
            this.ParentEnvironmentId  = string.Empty;
        }
        
        /// <summary>
        /// Takes the parent's Id and AutomaticDeprovisioningRule as they are at creation time. The
        /// creation time is passed in by the caller rather than read from a clock.
        /// </summary>
        public EphemeralDeploymentEnvironment(
            SpaceId spaceId,
            DeploymentEnvironmentId id,
            ParentDeploymentEnvironment parentEnvironment,
            string name,
            string slug,
            DateTimeOffset created,
            string? description = null) : base(spaceId, id, name, slug, description)
        {
            this.ParentEnvironmentId = parentEnvironment.Id;
            this.AutomaticDeprovisioningRule = parentEnvironment.AutomaticDeprovisioningRule;
            // The largest possible int, so every environment with a smaller SortOrder sorts ahead
            // of this one in ascending order.
            this.SortOrder = int.MaxValue;
            this.Created = created;
            // Raised last, after every field above is assigned, so the event carries a fully
            // initialised environment.
            this.DomainEvents.Raise(
                new EphemeralEnvironmentCreatedDomainEvent(this));
        }

        [NotMapped] 
        public string ParentEnvironmentId
        {
            get => this.Json.ParentEnvironmentId;
            protected set => this.Json.ParentEnvironmentId = value;
        }
        
        /// <summary>
        /// Within this class it only ever moves to Deprovisioning, which Deprovision() sets, and
        /// nothing here moves it back. Until then it holds the enum's default value.
        /// </summary>
        [NotMapped]
        private EphemeralDeploymentEnvironmentState State
        {
            get => this.Json.EphemeralDeploymentEnvironmentState;
            set => this.Json.EphemeralDeploymentEnvironmentState = value;
        }

        /// <summary>
        /// Fixed for this type; the empty setter discards any assignment, whether from the base
        /// class or from deserialization.
        /// </summary>
        public override DeploymentEnvironmentType Type
        {
            get => DeploymentEnvironmentType.Ephemeral;
            protected set { }
        }

        [NotMapped]
        public override string Description
        {
            // The ! only silences the nullable warning, so callers can still get null when no
            // description was stored.
            get => this.Json.Description!;
            protected set => this.Json.Description = value;
        }

        [NotMapped]
        public override bool UseGuidedFailure
        {
            get => this.Json.UseGuidedFailure;
            protected set => this.Json.UseGuidedFailure = value;
        }

        [NotMapped]
        public override bool AllowDynamicInfrastructure
        {
            // Always true for ephemeral environments; writes are ignored.
            get => true;
            protected set { }
        }

        [NotMapped]
        public AutomaticDeprovisioningRule AutomaticDeprovisioningRule
        {
            get => this.Json.AutomaticDeprovisioningRule;
            protected set => this.Json.AutomaticDeprovisioningRule = value;
        }
        
        [NotMapped]
        public DateTimeOffset Created
        {
            get => this.Json.Created;
            protected set => this.Json.Created = value;
        }

        /// <summary>
        /// Returns false and changes nothing unless the project is in ProvisioningFailed and
        /// originalRun matches the stored provisioning run. On a match it points the project at
        /// newRun, moves it back to Provisioning, clears the old failure and raises a retry event
        /// that carries both run ids.
        /// </summary>
        public bool RetryProjectProvisioning(RunbookRun? originalRun, RunbookRun newRun, Project project)
        {
            var status = GetProvisioningStatusForProject(project);
            
            if (status != EphemeralEnvironmentProjectStatus.ProvisioningFailed)
            {
                return false;
            }

            // Both sides may be null and then compare equal. When ProjectProvisioningFailed
            // cleared the run id, because no run was in flight, a retry with a null originalRun is
            // accepted.
            if (originalRun?.Id != GetProvisioningRunbookRunId(project)?.Value)
            {
                return false;
            }
            
            // Reached only for a project that matched both checks above, so unrelated retries
            // still return false rather than throw.
            if(State == EphemeralDeploymentEnvironmentState.Deprovisioning)
                throw new DomainException("Cannot provision a project while the environment is deprovisioning");
            
            // The status was already checked above, so this cannot fail here. It keeps the same
            // exception path the other transitions use.
            ValidateProjectStatusChange(project, new[] { EphemeralEnvironmentProjectStatus.ProvisioningFailed }, EphemeralEnvironmentProjectStatus.Provisioning);
            
            AddOrUpdateProjectDetail(project, detail => detail with
            {
               Status = EphemeralEnvironmentProjectStatus.Provisioning, ProvisioningRunbookRunId = newRun.Id.ToRunbookRunId(), ProvisioningFailureDetails = null
            });
            
            DomainEvents.Raise(new ProjectProvisioningRetriedForEphemeralEnvironmentDomainEvent(this, project, newRun.Id.ToRunbookRunId())
            {
                OldProvisioningRunbookRunId = originalRun?.Id.ToRunbookRunId()
            });
            return true;
        }

        /// <summary>
        /// Mirrors RetryProjectProvisioning for deprovisioning, but it does not check the
        /// environment state. Deprovisioning retries therefore go ahead while the whole environment
        /// is deprovisioning.
        /// </summary>
        public bool RetryProjectDeprovisioning(RunbookRun? originalRun, RunbookRun newRun, Project project)
        {
            var status = GetProvisioningStatusForProject(project);
            
            if (status != EphemeralEnvironmentProjectStatus.DeprovisioningFailed)
            {
                return false;
            }

            if (originalRun?.Id != GetDeprovisioningRunbookRunId(project)?.Value)
            {
                return false;
            }
            
            ValidateProjectStatusChange(project, new[] { EphemeralEnvironmentProjectStatus.DeprovisioningFailed }, EphemeralEnvironmentProjectStatus.Deprovisioning);
            
            AddOrUpdateProjectDetail(project, detail => detail with
            {
                Status = EphemeralEnvironmentProjectStatus.Deprovisioning, DeprovisioningRunbookRunId = newRun.Id.ToRunbookRunId(), DeprovisioningFailureDetails = null
            });
            
            DomainEvents.Raise(new ProjectDeprovisioningRetriedForEphemeralEnvironmentDomainEvent(this, project, newRun.Id.ToRunbookRunId())
            {
                OldDeprovisioningRunbookRunId = originalRun?.Id.ToRunbookRunId()
            });
            return true;
        }

        /// <summary>
        /// One entry per tracked project. Its positional properties are init-only, so every change
        /// in this class builds a new record with `with` and stores it back in ProjectStatus.
        /// </summary>
        public record EphemeralEnvironmentProjectDetail(
            EphemeralEnvironmentProjectStatus Status,
            RunbookRunId? ProvisioningRunbookRunId,
            RunbookRunId? DeprovisioningRunbookRunId,
            EphemeralEnvironmentFailureDetails? ProvisioningFailureDetails,
            EphemeralEnvironmentFailureDetails? DeprovisioningFailureDetails,
            DateTimeOffset? ConnectedDate);

        /// <summary>
        /// Records when a failure was reported, taken from the IClock passed to the failing method,
        /// and the message supplied by the caller.
        /// </summary>
        public record EphemeralEnvironmentFailureDetails(DateTimeOffset Occurred, string Message);

        /// <summary>
        /// A project with no entry reports NotProvisioned, so the status checks treat an unknown
        /// project the same as a connected one that was never provisioned.
        /// </summary>
        public EphemeralEnvironmentProjectStatus GetProvisioningStatusForProject(Project project)
        {
            return ProjectStatus.TryGetValue(project.Id.ToProjectId(), out var detail) ? detail.Status : EphemeralEnvironmentProjectStatus.NotProvisioned;
        }

        public DateTimeOffset? GetConnectedDateForProject(Project project)
        {
            // Null both for projects with no entry and for entries that ConnectProject did not
            // create, such as those first created by ProvisionProject.
            return ProjectStatus.TryGetValue(project.Id.ToProjectId(), out var detail) ? detail.ConnectedDate : null;
        }

        public RunbookRunId? GetProvisioningRunbookRunId(Project project)
        {
            return ProjectStatus.TryGetValue(project.Id.ToProjectId(), out var detail) ? detail.ProvisioningRunbookRunId : null;
        }

        public RunbookRunId? GetDeprovisioningRunbookRunId(Project project)
        {
            return ProjectStatus.TryGetValue(project.Id.ToProjectId(), out var detail) ? detail.DeprovisioningRunbookRunId : null;
        }

        public EphemeralEnvironmentFailureDetails? GetProvisioningFailureDetails(Project project)
        {
            return ProjectStatus.TryGetValue(project.Id.ToProjectId(), out var detail) ? detail.ProvisioningFailureDetails : null;
        }

        public EphemeralEnvironmentFailureDetails? GetDeprovisioningFailureDetails(Project project)
        {
            return ProjectStatus.TryGetValue(project.Id.ToProjectId(), out var detail) ? detail.DeprovisioningFailureDetails : null;
        }

        /// <summary>
        /// Throws if the environment is deprovisioning or the project already has an entry.
        /// Otherwise it creates the entry as NotProvisioned, stamped with the clock's UTC time.
        /// </summary>
        public void ConnectProject(Project project, IClock clock)
        {
            if(IsDeprovisioning())
                throw new DomainException("Cannot connect a project to an environment which is deprovisioning");
            
            if(IsProjectConnected(project))
                throw new DomainException("The project is already connected to this ephemeral environment");
            
            AddOrUpdateProjectDetail(project, d => d with { Status = EphemeralEnvironmentProjectStatus.NotProvisioned, ConnectedDate = clock.GetUtcTime()});
        }

        public bool IsProjectConnected(Project project)
        {
            // Any project with an entry counts, including one first added by a provisioning call,
            // which leaves ConnectedDate null.
            return AllConnectedProjects().Contains(project.Id.ToProjectId());
        }

        /// <summary>
        /// Starts provisioning from NotProvisioned or Deprovisioned. It stores the run id and
        /// clears any earlier provisioning failure but raises no event; the event comes from
        /// ProjectProvisioned or ProjectProvisioningFailed.
        /// </summary>
        public void ProvisionProject(Project project, RunbookRun runbookRun)
        {
            // Guards against storing a run that belongs to another project under this project's
            // entry.
            if(project.Id.ToProjectId() != runbookRun.ProjectId)
                throw new ArgumentException("Runbook run is not for the current project");
            
            if(State == EphemeralDeploymentEnvironmentState.Deprovisioning)
                throw new DomainException("Cannot provision a project while the environment is deprovisioning");

            var allowedCurrentStateStatus = new[]
            {
                EphemeralEnvironmentProjectStatus.NotProvisioned,
                EphemeralEnvironmentProjectStatus.Deprovisioned
            };
            
            ValidateProjectStatusChange(project, allowedCurrentStateStatus, EphemeralEnvironmentProjectStatus.Provisioning);
            
            AddOrUpdateProjectDetail(project, detail => detail with { Status = EphemeralEnvironmentProjectStatus.Provisioning, ProvisioningRunbookRunId = runbookRun.Id.ToRunbookRunId(), ProvisioningFailureDetails = null});
        }

        /// <summary>
        /// Starts deprovisioning from Provisioned or NotProvisioned. It has no environment-state
        /// check, so it is the path used while the environment is deprovisioning.
        /// </summary>
        public void DeprovisionProject(Project project, RunbookRun runbookRun)
        {
            if(project.Id.ToProjectId() != runbookRun.ProjectId)
                throw new ArgumentException("Runbook run is not for the current project");
            
            var allowedCurrentStateStatus = new[]
            {
                EphemeralEnvironmentProjectStatus.Provisioned,
                EphemeralEnvironmentProjectStatus.NotProvisioned
            };
            
            ValidateProjectStatusChange(project, allowedCurrentStateStatus, EphemeralEnvironmentProjectStatus.Deprovisioning);
            
            AddOrUpdateProjectDetail(project, detail => detail with { Status = EphemeralEnvironmentProjectStatus.Deprovisioning, DeprovisioningRunbookRunId = runbookRun.Id.ToRunbookRunId(), DeprovisioningFailureDetails = null});
        }
        
        /// <summary>
        /// Uses the same two statuses that DeprovisionProject accepts, so every id returned here
        /// can be passed to it.
        /// </summary>
        public IReadOnlyList<ProjectId> DeprovisionableProjects()
        {
            return ProjectStatus.Where(x => x.Value.Status is
                    EphemeralEnvironmentProjectStatus.NotProvisioned
                    or EphemeralEnvironmentProjectStatus.Provisioned)
                .Select(x => x.Key)
                .ToList();
        }
        
        public IReadOnlyList<ProjectId> AllConnectedProjects()
        {
            return ProjectStatus.Select(x => x.Key).ToList();
        }
        
        bool AllProjectsAreDeprovisioned()
        {
            // All() is true for an empty dictionary, so an environment with no projects counts as
            // fully deprovisioned.
            return ProjectStatus.All(x => x.Value.Status == EphemeralEnvironmentProjectStatus.Deprovisioned);
        }
        
        bool AnyProjectsProvisioning()
        {
            // Used only by Deprovision to refuse starting while any run is still provisioning.
            return ProjectStatus.Any(x => x.Value.Status == EphemeralEnvironmentProjectStatus.Provisioning);
        }

        /// <summary>
        /// Also accepts NotProvisioned and Deprovisioned, so a project can be marked provisioned
        /// without a prior ProvisionProject call. The event's run id is then whatever is stored,
        /// possibly null.
        /// </summary>
        public void ProjectProvisioned(Project project)
        {
            if(State == EphemeralDeploymentEnvironmentState.Deprovisioning)
                throw new DomainException("Cannot provision a project while the environment is deprovisioning");
            
            
            var allowedCurrentStateStatus = new[]
            {
                EphemeralEnvironmentProjectStatus.Provisioning,
                EphemeralEnvironmentProjectStatus.NotProvisioned,
                EphemeralEnvironmentProjectStatus.Deprovisioned
            };
            
            ValidateProjectStatusChange(project, allowedCurrentStateStatus, EphemeralEnvironmentProjectStatus.Provisioned);
            
            AddOrUpdateProjectDetail(project, detail => detail with { Status = EphemeralEnvironmentProjectStatus.Provisioned});
            // Read after the update, which leaves ProvisioningRunbookRunId untouched, so this is
            // the run ProvisionProject or a retry stored.
            var runbookRunId = GetProvisioningRunbookRunId(project);
            DomainEvents.Raise(new ProjectProvisionedForEphemeralEnvironmentDomainEvent(this, project, runbookRunId));
        }

        /// <summary>
        /// Needs no environment-state check. The project event is raised first, and the
        /// environment-wide event follows only when this was the last project still outstanding.
        /// </summary>
        public void ProjectDeprovisioned(Project project)
        {   
            var allowedCurrentStateStatus = new[]
            {
                EphemeralEnvironmentProjectStatus.Provisioned,
                EphemeralEnvironmentProjectStatus.Deprovisioning,
                EphemeralEnvironmentProjectStatus.NotProvisioned
            };
            
            ValidateProjectStatusChange(project, allowedCurrentStateStatus, EphemeralEnvironmentProjectStatus.Deprovisioned);
            
            AddOrUpdateProjectDetail(project,detail => detail with { Status = EphemeralEnvironmentProjectStatus.Deprovisioned});
            var runbookRunId = GetDeprovisioningRunbookRunId(project);
            DomainEvents.Raise(new ProjectDeprovisionedForEphemeralEnvironmentDomainEvent(this, project, runbookRunId));
            
            // Both conditions are needed. If every project is deprovisioned before Deprovision()
            // is called, the event comes from Deprovision itself instead.
            if(AllProjectsAreDeprovisioned() && State == EphemeralDeploymentEnvironmentState.Deprovisioning)
            {
                DomainEvents.Raise(new EphemeralEnvironmentDeprovisionedDomainEvent(this));
            }
        }

        /// <summary>
        /// Moves the project to ProvisioningFailed and stores the message and time. The run id is
        /// kept only when the failure came out of Provisioning, meaning a run was in flight. For
        /// example, if a project in Deprovisioned with an old run R1 fails, R1 is cleared and the
        /// event carries null.
        /// </summary>
        public void ProjectProvisioningFailed(Project project, string provisioningErrorMessage, IClock clock)
        {
            var allowedCurrentStateStatus = new[]
            {
                EphemeralEnvironmentProjectStatus.NotProvisioned,
                EphemeralEnvironmentProjectStatus.Provisioning,
                EphemeralEnvironmentProjectStatus.Deprovisioned
            };
            
            // Captured before the update, because the status it needs to know about is the one
            // before the change.
            var currentStatus = GetProvisioningStatusForProject(project);
            
            ValidateProjectStatusChange(project, allowedCurrentStateStatus, EphemeralEnvironmentProjectStatus.ProvisioningFailed);
            
            AddOrUpdateProjectDetail(project, detail =>
            {
                var updated = detail with { Status = EphemeralEnvironmentProjectStatus.ProvisioningFailed, ProvisioningFailureDetails = new EphemeralEnvironmentFailureDetails(Occurred: clock.GetUtcTime(), Message: provisioningErrorMessage)};
                
                if(currentStatus != EphemeralEnvironmentProjectStatus.Provisioning)
                    updated = updated with{ProvisioningRunbookRunId = null};

                return updated;
            });

            var runbookRunId = GetProvisioningRunbookRunId(project);
            DomainEvents.Raise(new ProjectProvisioningFailedForEphemeralEnvironmentDomainEvent(this, project, runbookRunId));
        }

        /// <summary>
        /// Deprovisioning counterpart of ProjectProvisioningFailed. The run id survives only when
        /// the failure came out of Deprovisioning, and the event carries the id left after that
        /// rule.
        /// </summary>
        public void ProjectDeprovisioningFailed(Project project, string deprovisioningErrorMessage, IClock clock)
        {
            var allowedCurrentStateStatus = new[]
            {
                EphemeralEnvironmentProjectStatus.Deprovisioning,
                EphemeralEnvironmentProjectStatus.NotProvisioned,
                EphemeralEnvironmentProjectStatus.Provisioned
            };
            
            var currentStatus = GetProvisioningStatusForProject(project);
            
            ValidateProjectStatusChange(project, allowedCurrentStateStatus, EphemeralEnvironmentProjectStatus.DeprovisioningFailed);
            
            AddOrUpdateProjectDetail(project, detail =>
            {
                var updated = detail with { Status = EphemeralEnvironmentProjectStatus.DeprovisioningFailed, DeprovisioningFailureDetails = new EphemeralEnvironmentFailureDetails(clock.GetUtcTime(), deprovisioningErrorMessage)};
                
                if(currentStatus != EphemeralEnvironmentProjectStatus.Deprovisioning)
                    updated = updated with{DeprovisioningRunbookRunId = null};
                
                return updated;
            });

            var runbookRunId = GetDeprovisioningRunbookRunId(project);
            DomainEvents.Raise(new ProjectDeprovisioningFailedForEphemeralEnvironmentDomainEvent(this, project, runbookRunId));
        }

        /// <summary>
        /// The order of checks matters: it refuses while any project is Provisioning, then refuses
        /// a second call. It raises the deprovisioned event immediately when nothing is left to
        /// deprovision, including when no project is tracked, and finally sets the state that
        /// blocks further connecting and provisioning.
        /// </summary>
        public void Deprovision()
        {
            if (AnyProjectsProvisioning())
                throw new DomainException("Cannot deprovision the environment while projects are provisioning");
            
            if (State == EphemeralDeploymentEnvironmentState.Deprovisioning)
                throw new DomainException("Cannot deprovision the environment which is already deprovisioning");
            
            if (AllProjectsAreDeprovisioned())
            {
                DomainEvents.Raise(new EphemeralEnvironmentDeprovisionedDomainEvent(this));
            }
            
            State = EphemeralDeploymentEnvironmentState.Deprovisioning;
        }

        public bool IsDeprovisioning()
        {
            return State == EphemeralDeploymentEnvironmentState.Deprovisioning;
        }

        /// <summary>
        /// Manual override from ProvisioningFailed only. It keeps the stored failure details and
        /// run id, and it does not check the environment state.
        /// </summary>
        public void MarkProvisioningAsSuccessful(Project project)
        {
            var currentStatus = GetProvisioningStatusForProject(project);
            
            if (currentStatus != EphemeralEnvironmentProjectStatus.ProvisioningFailed)
            {
                throw new EphemeralEnvironmentStatusChangeException(currentStatus, EphemeralEnvironmentProjectStatus.Provisioned, Id.ToDeploymentEnvironmentId(), project.Id.ToProjectId(), "Cannot mark provisioning as successful for a project when provisioning is not failed.");
            }
            
            AddOrUpdateProjectDetail(project, detail => detail with { Status = EphemeralEnvironmentProjectStatus.Provisioned});
            DomainEvents.Raise(new ProjectProvisioningMarkedAsSuccessfulForEphemeralEnvironmentDomainEvent(this, project));
        }

        /// <summary>
        /// Manual override from DeprovisioningFailed. Like ProjectDeprovisioned, it can complete
        /// the environment's deprovisioning when this project was the last one outstanding.
        /// </summary>
        public void MarkDeprovisioningAsSuccessful(Project project)
        {
            var currentStatus = GetProvisioningStatusForProject(project);
            
            if (currentStatus != EphemeralEnvironmentProjectStatus.DeprovisioningFailed)
            {
                throw new EphemeralEnvironmentStatusChangeException(currentStatus, EphemeralEnvironmentProjectStatus.Deprovisioned, Id.ToDeploymentEnvironmentId(), project.Id.ToProjectId(), "Cannot mark deprovisioning as successful for a project when deprovisioning is not failed.");
            }
            
            AddOrUpdateProjectDetail(project, detail => detail with { Status = EphemeralEnvironmentProjectStatus.Deprovisioned});
            DomainEvents.Raise(new ProjectDeprovisioningMarkedAsSuccessfulForEphemeralEnvironmentDomainEvent(this, project));
            
            if(AllProjectsAreDeprovisioned() && State == EphemeralDeploymentEnvironmentState.Deprovisioning)
            {
                DomainEvents.Raise(new EphemeralEnvironmentDeprovisionedDomainEvent(this));
            }
        }

        /// <summary>
        /// The message lists the allowed enum names. For example, ProvisionProject on a Provisioned
        /// project fails with "Only projects with status NotProvisioned, Deprovisioned can be set
        /// to Provisioning".
        /// </summary>
        void ValidateProjectStatusChange(Project project, EphemeralEnvironmentProjectStatus[] allowedCurrentStateStatus, EphemeralEnvironmentProjectStatus newStatus)
        {
            var currentStateStatus = GetProvisioningStatusForProject(project);
            
            if(!allowedCurrentStateStatus.Contains(currentStateStatus))
                throw new EphemeralEnvironmentStatusChangeException(currentStateStatus, newStatus, Id.ToDeploymentEnvironmentId(), project.Id.ToProjectId(), $"Only projects with status {string.Join(", ", allowedCurrentStateStatus)} can be set to {newStatus}");
        }

        /// <summary>
        /// GetOrCreateProjectDetail inserts a default entry for an unknown project first, so
        /// updateFunc always receives a record and the result overwrites that key.
        /// </summary>
        void AddOrUpdateProjectDetail(Project project, Func<EphemeralEnvironmentProjectDetail, EphemeralEnvironmentProjectDetail> updateFunc)
        {
            var projectDetail = GetOrCreateProjectDetail(project);
            var updated = updateFunc(projectDetail);
            ProjectStatus[project.Id.ToProjectId()] = updated;
        }
        
        // The status name, for queries that group on it; read back with ToEnum.
        public string GetProvisioningStatusForProject(string projectId)
        {
            // An unknown or unconnected id yields "NotProvisioned", matching the Project overload.
            return (ProjectStatus.TryGetValue(projectId.ToProjectId()!, out var detail) ? detail.Status : EphemeralEnvironmentProjectStatus.NotProvisioned).ToString();
        }

        EphemeralEnvironmentProjectDetail GetOrCreateProjectDetail(Project project)
        {
            if (ProjectStatus.TryGetValue(project.Id.ToProjectId(), out var status))
                return status;
            // All optional fields are null, so ConnectedDate stays null unless ConnectProject
            // supplies it.
            var newStatus = new EphemeralEnvironmentProjectDetail(EphemeralEnvironmentProjectStatus.NotProvisioned, null, null, null, null, null);
            ProjectStatus.Add(project.Id.ToProjectId(), newStatus);
            return newStatus;
        }

        /// <summary>
        /// Returns the live dictionary inside Json, so every Add or indexer write in this class
        /// changes the stored state directly.
        /// </summary>
        Dictionary<ProjectId, EphemeralEnvironmentProjectDetail> ProjectStatus => this.Json.ProjectStatus;
        
        /// <summary>
        /// The audit and export attributes route this list through the named converter. The setter
        /// copies the incoming sequence into a new List before storing it.
        /// </summary>
        [NotMapped,AuditableProperty(ConverterType = typeof(ExtensionSettingsValuesAuditExportConverter)), ExportableProperty(ConverterType = typeof(ExtensionSettingsValuesAuditExportConverter))]
        public override IReadOnlyList<ExtensionSettingsValues> ExtensionSettings
        {
            get => Json.ExtensionSettings;
            protected set => Json.ExtensionSettings = value.ToList();
        }
        
        public EphemeralDeploymentEnvironmentAudit Audit()
        {
            // A new audit object is built from the current state on each call.
            return new EphemeralDeploymentEnvironmentAudit(this);
        }

        /// <summary>
        /// Container for the type-specific state. DeepClone lets a copy be edited without
        /// disturbing the original's collections.
        /// </summary>
        internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            /// <summary>
            /// A private state machine for the ephemeral environment workflow.
            /// Should only be accessible internally within the ephemeral environment.
            /// </summary>
            public EphemeralDeploymentEnvironmentState EphemeralDeploymentEnvironmentState { get; set; }
            
            /// <summary>
            /// Readme description for ephemeral environment.
            /// </summary>
            public string? Description { get; set; }

            /// <summary>
            /// Flags that the ephemeral environment requires guided failure when deploying releases.
            /// </summary>
            public bool UseGuidedFailure { get; set; }

            /// <summary>
            /// Kept as a mutable List here; the outer property exposes it read-only.
            /// </summary>
            public List<ExtensionSettingsValues> ExtensionSettings { get; set; } = new List<ExtensionSettingsValues>();
            
            /// <summary>
            /// The parent deployment environment id.
            /// </summary>
            public string ParentEnvironmentId { get; set; } = string.Empty;

            /// <summary>
            /// Tracks the projects connected and their status in the ephemeral environment.
            /// </summary>
            public Dictionary<ProjectId, EphemeralEnvironmentProjectDetail> ProjectStatus { get; set; } = new Dictionary<ProjectId, EphemeralEnvironmentProjectDetail>();

            /// <summary>
            /// Defines the rules for automatic deprovisioning of the environment.
            /// </summary>
            public AutomaticDeprovisioningRule AutomaticDeprovisioningRule { get; set; } = AutomaticDeprovisioningRule.Default;

            /// <summary>
            /// Marks the time the ephemeral environment was created.
            /// </summary>
            public DateTimeOffset Created { get; set; }
            
            /// <summary>
            /// Builds a new List and Dictionary, so adding or replacing entries on the clone does
            /// not affect the original. The elements themselves are carried over as they are; the
            /// project detail records cannot be mutated in place because their properties are
            /// init-only.
            /// </summary>
            public JsonColumn DeepClone()
            {
                return new JsonColumn
                {
                    EphemeralDeploymentEnvironmentState = EphemeralDeploymentEnvironmentState,
                    Description = Description,
                    UseGuidedFailure = UseGuidedFailure,
                    ExtensionSettings = ExtensionSettings.ToList(),
                    ProjectStatus = new Dictionary<ProjectId, EphemeralEnvironmentProjectDetail>(ProjectStatus),
                    ParentEnvironmentId = ParentEnvironmentId,
                    AutomaticDeprovisioningRule = AutomaticDeprovisioningRule,
                    Created = Created
                };
            }
        }
    }
}
