/*
 * A snapshot assembled for a project at a set time. It records the library and process template
 * variable set snapshots, the project variable set snapshot and the project template version it
 * uses, plus the packages and git resources selected for its steps. Per-action lookups return only
 * those selected for one action, and the snapshot can contribute variables.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Projects
{
    public interface ISnapshot : IContributeVariables, IRelatedDocuments, ICanChangeSpace
    {
        string Id { get; }
        DateTimeOffset Assembled { get; set; }
        ProjectId ProjectId { get; }
        List<LibraryVariableSetSnapshot> LibraryVariableSetSnapshots { get; set; }
        List<string> ProcessTemplateVariableSetSnapshotIds { get; set; }
        List<PackageStepVersion> SelectedPackages { get; }
        List<GitResourceStepReference> SelectedGitResourceReferences { get; }
        string ProjectVariableSetSnapshotId { get; set; }
        ProjectTemplateVersionIdentifier ProjectTemplateVersionId { get; }

        ICollection<PackageStepVersion> GetSelectedPackageVersions(DeploymentAction action);
        ICollection<GitResourceStepReference> GetSelectedGitResourceReferences(DeploymentAction action);
    }
}
