/*
 * Stores one project's intent answers: VCS use, runbook-only and questionnaire answers, plus its
 * project group. Ids are ordinary properties. Everything else sits in an immutable JsonColumn
 * record that each setter replaces with a modified copy. The Change methods treat a null argument
 * as "keep the current value", so they can set or change an answer but never clear it back to
 * null.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Features.Contracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.ProjectIntents
{
    /// <summary>
    /// An entity that keeps track of a project's intent information.
    /// </summary>
    [SkipAutomaticAuditing]
    public class ProjectIntents : Aggregate, IMayHaveSpace, IId<ProjectIntentsId>, ICanBePersisted
    {
        /// <summary>
        /// Assigns the given record as-is; the public constructor supplies a record holding only
        /// the project group, so all answers start as null.
        /// </summary>
        private ProjectIntents(
            ProjectIntentsId id,
            SpaceId spaceId,
            ProjectId projectId,
            JsonColumn json)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
            Json = json;
        }

        /// <summary>
        /// A new record for a project takes the project's space, id and group.
        /// </summary>
        public ProjectIntents(ProjectIntentsId id, Project project)
            : this(id, project.SpaceId, project.Id.ToProjectId()!, new JsonColumn(project.ProjectGroupId.ToProjectGroupId()!))
        {
        }

        public ProjectIntentsId Id { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public ProjectId ProjectId { get; private set; }

        [NotMapped]
        public ProjectGroupId ProjectGroupId
        {
            get => Json.ProjectGroupId;
            // JsonColumn is an immutable record, so each setter builds a copy with one property
            // changed and reassigns Json rather than mutating it.
            private set => Json = Json with { ProjectGroupId = value };
        }

        [NotMapped]
        public bool? IsVcsProject
        {
            get => Json.IsVcsProject;
            private set => Json = Json with { IsVcsProject = value };
        }

        [NotMapped]
        public string? ApplicationType
        {
            get => Json.ApplicationType;
            private set => Json = Json with { ApplicationType = value };
        }

        [NotMapped]
        public string? BuildServer
        {
            get => Json.BuildServer;
            private set => Json = Json with { BuildServer = value };
        }

        [NotMapped]
        public string? DeploymentLocation
        {
            get => Json.DeploymentLocation;
            private set => Json = Json with { DeploymentLocation = value };
        }

        [NotMapped]
        public string? PackageLocation
        {
            get => Json.PackageLocation;
            private set => Json = Json with { PackageLocation = value };
        }

        [NotMapped]
        public bool? RunbookOnly
        {
            get => Json.RunbookOnly;
            private set => Json = Json with { RunbookOnly = value };
        }

        /// <summary>
        /// The protected internal access lets the entity configuration in this assembly name the
        /// JsonColumn type for its converter.
        /// </summary>
        protected internal JsonColumn Json { get; set; }

        public void ChangeIsVcsProject(bool? isVcsProject)
        {
            // A null argument keeps the current value. For example, with IsVcsProject true,
            // ChangeIsVcsProject(null) leaves it true and ChangeIsVcsProject(false) sets false.
            IsVcsProject = isVcsProject ?? IsVcsProject;
        }
        
        public void ChangeRunbookOnly(bool? runbookOnly)
        {
            RunbookOnly = runbookOnly ?? RunbookOnly;
        }

        /// <summary>
        /// Each answer is handled on its own. ChangeQuestionnaireAnswers("web", null, null, null)
        /// updates only ApplicationType and keeps the other three answers.
        /// </summary>
        public void ChangeQuestionnaireAnswers(string? applicationType, string? buildServer, string? deploymentLocation, string? packageLocation)
        {
            ApplicationType = applicationType ?? ApplicationType;
            BuildServer = buildServer ?? BuildServer;
            DeploymentLocation = deploymentLocation ?? DeploymentLocation;
            PackageLocation = packageLocation ?? PackageLocation;
        }

        /// <summary>
        /// ProjectGroupId is the only required value; all other members default to null until set
        /// with an init or a with expression.
        /// </summary>
        protected internal record JsonColumn(ProjectGroupId ProjectGroupId)
        {
            public bool? IsVcsProject { get; init; }
            public string? ApplicationType { get; init; }
            public string? BuildServer { get; init; }
            public string? DeploymentLocation { get; init; }
            public string? PackageLocation { get; init; }
            public bool? RunbookOnly { get; init; }
        }
    }
}
