using System.Text.Json.Serialization;
using Octopus.Core.Model.Variables;
using Octopus.Core.Serialization;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Model.Projects;

/// <summary>
/// Identifies a project at a point of storage: database-held projects resolve to database ids,
/// Git-held ones to ids tied to a branch or other ref. Records compare by value, so two references
/// to the same project and ref are equal.
/// </summary>
public abstract record ProjectReference
{
    public Project Project { get; init; }
    public ProjectId Id { get; }
    public SpaceId SpaceId => this.Project.SpaceId;
    public ProjectTemplateSlug ProjectTemplateSlug { get; }
    public UpgradeConstraint ProjectTemplateVersionUpgradeConstraint { get; }

    /// <summary>
    /// The database id for the current Deployment Process. If in Git, this is the current DeploymentProcess on the
    /// current branch. If the project is not being versioned, this represents Default Branch.
    /// </summary>
    public abstract DeploymentProcessIdentifier DeploymentProcessId { get; }

    /// <summary>
    /// The database id for the current Deployment Settings. If in Git, this is the current DeploymentSettings on the
    /// current branch. If the project is not being versioned, this represents Default Branch.
    /// </summary>
    public abstract DeploymentSettingsIdentifier DeploymentSettingsId { get; }

    /// <summary>
    /// The database id for the current Variables Set. If in Git, this is the current Variables Set on the
    /// current branch. If the project is not being versioned, this represents Default Branch.
    /// </summary>
    public abstract VariableSetDatabaseId VariableSetDatabaseId { get; }

    /// <summary>
    /// The database id for the current Templated Project Values. If in Git, this is the current Templated Project
    /// Values on the current branch. If the project is not being versioned, this represents Default Branch.
    /// </summary>
    public abstract TemplatedProjectValuesIdentifier TemplatedProjectValuesId { get; }

    public abstract RunbookIdentifier RunbookId(string idOrSlug);
    public abstract RunbookProcessIdentifier RunbookProcessId(string idOrSlug);

    /// <summary>
    /// Template slug and upgrade constraint are null when the project has no template details.
    /// </summary>
    protected ProjectReference(Project Project)
    {
        this.Project = Project;
        Id = Project.Id.ToProjectId();
        ProjectTemplateSlug = Project.ProjectTemplateDetails?.Slug;
        ProjectTemplateVersionUpgradeConstraint = Project.ProjectTemplateDetails?.UpgradeConstraint;
    }

    public void Deconstruct(out Project Project) => Project = this.Project;

    /// <summary>
    /// Only a path carrying a non-null GitRef yields a Git reference; every other path, including a
    /// Git path without a ref, falls back to the database form.
    /// </summary>
    public static ProjectReference FromProjectPath(Project project, ProjectPath projectPath) =>
        projectPath is ProjectPathWithGitRef { GitRef: not null } pathWithGitRef
            ? new GitProjectReference(project, pathWithGitRef.GitRef)
            : new DatabaseProjectReference(project);
}

public record DatabaseProjectReference : ProjectReference
{
    public DatabaseProjectReference(Project project) : base(project)
    {
        // A mismatch is reported rather than thrown, so construction still completes for a
        // non-database project.
        if (project.PersistenceSettings is not DatabasePersistenceSettings)
        {
            ShouldNeverHappen.ThisShouldNeverHappen.Since("2023-12-04").But($"Cannot create DatabaseProjectReference for non-Database project");
        }
    }

    // This represents Default Branch when Project is in Git
    public override DeploymentProcessIdentifier DeploymentProcessId => DeploymentProcessDatabaseId.DeriveFromProjectId(Id);

    // This represents Default Branch when Project is in Git
    public override DeploymentSettingsIdentifier DeploymentSettingsId => DeploymentSettingsDatabaseId.DeriveFromProjectId(Id);

    // This represents Default Branch when Project is in Git
    public override VariableSetDatabaseId VariableSetDatabaseId => VariableSetDatabaseId.DeriveFromProjectId(Id);

    // This represents Default Branch when Project is in Git
    public override TemplatedProjectValuesIdentifier TemplatedProjectValuesId => TemplatedProjectValuesDatabaseId.DeriveDatabaseIdFromProjectId(Id);

    public override RunbookIdentifier RunbookId(string idOrSlug) => new RunbookDatabaseId(idOrSlug);
    public override RunbookProcessIdentifier RunbookProcessId(string idOrSlug) => new RunbookProcessDatabaseId(idOrSlug);
}

public record GitProjectReference : ProjectReference
{
    /// <summary>
    /// Unlike the database form, a persistence mismatch throws here, so a GitProjectReference
    /// always holds Git persistence settings.
    /// </summary>
    public GitProjectReference(Project project, GitRef gitRef) : base(project)
    {
        if (project.PersistenceSettings is not GitPersistenceSettings gitPersistenceSettings)
            throw new ArgumentException("Cannot create GitProjectReference for non-Git project");

        GitRef = gitRef;
        GitPersistenceSettings = gitPersistenceSettings;
    }

    /// <summary>
    /// The default branch is cast to a GitRef; a non-Git project throws the same ArgumentException
    /// as the constructor.
    /// </summary>
    public static GitProjectReference ForDefaultBranch(Project project) =>
        project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings
            ? new GitProjectReference(project, gitPersistenceSettings.DefaultBranch)
            : throw new ArgumentException("Cannot create GitProjectReference for non-Git project");

    public GitRef GitRef { get; }
    public GitPersistenceSettings GitPersistenceSettings { get; }

    /// <summary>
    /// A missing conversion state counts as not converted, so variables stay in the database.
    /// </summary>
    public bool VariablesAreInGit => GitPersistenceSettings.ConversionState?.VariablesAreInGit ?? false;

    public bool RunbooksAreInGit => GitPersistenceSettings.ConversionState?.RunbooksAreInGit ?? false;

    public override DeploymentProcessIdentifier DeploymentProcessId => new DeploymentProcessGitId(Id, GitRef);
    public override DeploymentSettingsIdentifier DeploymentSettingsId => new DeploymentSettingsGitId(Id, GitRef);

    /// <summary>
    /// Always the database variable set, even when variables are in Git; the branch-specific set is
    /// VariableSetGitId.
    /// </summary>
    public override VariableSetDatabaseId VariableSetDatabaseId => VariableSetDatabaseId.DeriveFromProjectId(Id);

    public override TemplatedProjectValuesIdentifier TemplatedProjectValuesId => new TemplatedProjectValuesGitId(Id, GitRef);

    public VariableSetGitId VariableSetGitId => new(Id, GitRef);

    /// <summary>
    /// Runbooks resolve per ref only once converted to Git; before that the plain database id is
    /// used regardless of GitRef.
    /// </summary>
    public override RunbookIdentifier RunbookId(string idOrSlug) => RunbooksAreInGit
        ? new RunbookGitId(Id, GitRef, idOrSlug)
        : new RunbookDatabaseId(idOrSlug);

    public override RunbookProcessIdentifier RunbookProcessId(string idOrSlug) => RunbooksAreInGit
        ? new RunbookProcessGitId(Id, GitRef, idOrSlug)
        : new RunbookProcessDatabaseId(idOrSlug);
}
