namespace Octopus.Core.Persistence.Database.Deletion;

/// <summary>
/// Every member sets its number explicitly, so give new members the next unused number and never
/// renumber or reuse an existing one.
/// </summary>
public enum RelationshipIdentifier
{
    AccountToStaticEnvironment = 0,
    AccountToParentEnvironment = 1,
    AccountToTenant = 2,
    ApiKeyToUser = 3,
    ServerTaskToArtifact = 4,
    DeploymentProcessToStepTemplate = 5,
    DashboardConfigurationToStaticEnvironment = 6,
    DashboardConfigurationToProject = 7,
    DeploymentToStaticEnvironment = 8,
    DeploymentToProject = 9,
    DeploymentToVariableSet = 10,
    DeploymentToRelease = 11,
    DeploymentToTask = 12,
    DeploymentToTenant = 13,
    DeploymentToChannel = 14,
    DeploymentToDeploymentKubernetesResourceManifest = 15,
    DeploymentFreezeOverrideToDeployment = 16,
    DeploymentProcessToProject = 17,
    DeploymentSettingsToProject = 18,
    DeploymentProcessToStaticEnvironment = 19,
    DeploymentProcessToAccount = 20,
    DeploymentProcessToTeam = 21,
    InterruptionToProject = 22,
    InterruptionToDynamicEnvironment = 23,
    InterruptionToStaticEnvironment = 24,
    InterruptionToTask = 25,
    DeploymentTargetToStaticEnvironment = 26,
    DeploymentTargetToParentEnvironment = 27,
    DeploymentTargetToTenant = 28,
    DeploymentTargetToAccount = 29,
    ProjectToLibraryVariableSet = 30,
    ProjectToProjectGroup = 31,
    ProjectToGitCredential = 32,
    ProjectGroupToStaticEnvironment = 33,
    ScheduledTriggerToStaticEnvironment = 34,
    ScheduledTriggerToChannel = 35,
    ScheduledTriggerToTenant = 36,
    ProjectTriggerToProject = 37,
    ProjectTriggerToStaticEnvironment = 38,
    LifecycleToRetentionPolicy = 39,
    LifecycleToStaticEnvironment = 40,
    CalvaDorNodeToRunningServerTask = 41,
    CalvaDorNodeToCalvaDorNodeStatus = 42,
    ProjectToLifecycle = 43,
    ReleaseToProject = 44,
    ReleaseToProjectVariableSetSnapshot = 45,
    ReleaseToDeploymentProcess = 46,
    ScopedUserRoleToProjectGroup = 47,
    ScopedUserRoleToStaticEnvironment = 48,
    ScopedUserRoleToProject = 49,
    ScopedUserRoleToTenant = 50,
    UserRoleToScopedUserRole = 51,
    TeamToMember = 52,
    TeamToScopedUserRole = 53,
    VariableSetToProject = 54,
    LibraryVariableSetToVariableSetSnaphots = 55,
    LibraryVariableSetToCurrentVariableSet = 56,
    VariableSetToStaticEnvironment = 57,
    VariableSetToParentEnvironment = 58,
    VariableSetToDeploymentTarget = 59,
    VariableSetToRunbook = 60,
    ReleaseToChannel = 61,
    DeploymentProcessToChannel = 62,
    VariableSetToChannel = 63,
    ChannelToLifecycle = 64,
    ChannelToProject = 65,
    AutomaticReleaseCreationToChannel = 66,
    DashboardConfigurationToTenant = 67,
    TenantToProject = 68,
    TenantToStaticEnvironment = 69,
    TenantVariableToLibraryVariableSet = 70,
    TenantVariableToProject = 71,
    TenantVariableToStaticEnvironment = 72,
    TenantVariableToTenant = 73,
    ProjectAutoDeploymentReleaseOverrideToStaticEnvironment = 74,
    ProjectAutoDeploymentReleaseOverrideToRelease = 75,
    ProjectAutoDeploymentReleaseOverrideToTenant = 76,
    CertificateToStaticEnvironment = 77,
    CertificateToParentEnvironment = 78,
    CertificateToTenant = 79,
    VariableSetToAccount = 80,
    VariableSetToCertificate = 81,
    TenantVariableToCertificate = 82,
    TenantVariableToAccount = 83,

    /// <summary>
    /// Numbering carries on from the block above without gaps; the blank lines only group related
    /// members.
    /// </summary>
    WorkerToWorkerPool = 84,
    DeploymentProcessToWorkerPool = 85,
    DeploymentTargetToWorkerPool = 86,
    LeasesToWorkers = 87,
    WorkerToAccount = 88,
    ClonedProjectToProject = 89,
    DeploymentTargetToCertificate = 90,

    RunbookToProject = 91,
    RunbookToStaticEnvironment = 92,
    
    //Table relationships
    RunbookProcessToRunbook = 93, // A runbook 'owns' its runbook process
    RunbookSnapshotToRunbook = 94, // A runbook 'owns' its snapshots
    RunbookTriggerToRunbook = 95, // A runbook 'owns' its triggers

    //Table relationships, deletion rules
    RunbookRunToRunbookSnapshot = 96, // Deleting a snapshot is forbidden if a run is using it
    FrozenRunbookProcessToRunbookSnapshot = 97, // When a snapshot is deleted, that snapshot's process should also be deleted
    FrozenProjectVariablesToRunbookSnapshot = 98, // When a snapshot is deleted, that snapshot's frozen variables should also be deleted
    ManifestVariablesToRunbookRun = 99, // When a run is deleted, it's manifest variables should also be deleted
    ServerTaskToRunbookRun = 100, // When a run is deleted, it's server task should also be deleted
    RunbookToPublishedRunbookSnapshot = 101, // When a runbook is deleted, the PublishedRunbookSnapshotId should be set to null in order to avoid a foreign key contraint error
    RunbookProcessToAccount = 102, // When an account is deleted from the library (Variables/Accounts path) in Runbooks/Settings, these are dereferenced from runbook processes
    RunbookProcessToStepTemplate = 103, // Step Templates are dereferenced similar to Accounts above, when a step template is deleted from Library (Actions/Step Templates)
    RunbookProcessToWorkerPool = 104, // WorkerPools are dereferenced similar to Accounts above, when a worker pool is deleted in Infrastructure/Worker Pools
    RunbookProcessToStaticEnvironment = 105,
    RunbookRunToStaticEnvironment = 106,
    RunbookProcessToTeam = 107, // Teams are dereferenced similar to Accounts above, when a team is deleted in Configuration/Teams.
    
    /// <summary>
    /// The comments above describe the rules tied to each relationship, and the values themselves
    /// only serve as identifiers.
    /// </summary>
    RunbookRunToTenant = 108,
    RunbookRunToRunbookRunKubernetesResourceManifest = 109,
    SubscriptionToTeam = 110,
    InsightsReportToProject = 111,
    InsightsReportToTenant = 112,
    InsightsReportToStaticEnvironment = 113,
    InsightsReportToProjectGroup = 114,
    InsightsReportToChannel = 115,

    /// <summary>
    /// Continues from 115.
    /// </summary>
    ServerTaskToServerTaskApproval = 116,
    DeploymentCompletionToDeployment = 117, //A deployment 'owns' it's deployment completions

    //Table relationships
    ServiceAccountOidcIdentityToUser = 118, // When a user is deleted, any associated ServiceAccountOidcIdentities are dereferenced (as we don't have a cascade constraint) .
    UserSessionToUser = 119, // When a user is deleted, any associated UserSessions are dereferenced
    PkceCodeVerifierToUserSession = 120, // When a user is deleted, any associated PkceCodeVerifiers are dereferenced

    /// <summary>
    /// Continues from 120.
    /// </summary>
    FeedTriggerToChannel = 121,
    ProjectToGitHubAppConnection = 122,

    DeploymentFreezeToProject = 123,
    ProjectDeploymentFreezeToProject = 124,
    DeploymentFreezeToEnvironment = 125,
    DeploymentFreezeToTenant = 126,

    DeploymentToEphemeralEnvironment = 127,
    RunbookRunToEphemeralEnvironment = 128,
    InterruptionToEphemeralEnvironment = 129,

    ArgoCDApplicationToArgoCDGateway = 130,
    ArgoCDApplicationSourceGitStateToArgoCDApplication = 131,
    ArgoCDApplicationSourceGitStateToArgoCDApplicationSource = 132,

    InterruptionArgoCDApplicationSyncToInterruption = 133,
    InterruptionPullRequestToInterruption = 134,

    PlatformHubConnectionConfigurationToGitHubAppConnection = 135,

    /// <summary>
    /// The highest value so far; the next member takes 137.
    /// </summary>
    RunbookWebhookTriggerToRunbook = 136,
}
