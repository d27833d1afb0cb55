/*
 * Lists the permissions used by the security code. Each member carries DescriptionAttribute text
 * that reflection can read, e.g.
 * typeof(Permission).GetField(nameof(Permission.TaskView)).GetCustomAttribute<DescriptionAttribute>().Description.
 * Principal factories take Permission arrays, and permission sets look up restricted grants or
 * yes/no answers per permission. Permission scopes map a permission to its scope relationships,
 * and the conventional restriction builders take one permission each for view, edit, create and
 * delete. Members have no explicit numbers, so each one equals its position counted from 0.
 */
using System.ComponentModel;

namespace Octopus.Core.Resources;

/// <summary>
/// This enum is not marked [Flags]: its values are sequential and must not be combined with |. For
/// example, ProjectEdit (1) | ProjectView (2) gives 3, which is ProjectCreate. Sets of permissions
/// are passed as arrays or sequences, as in GrpcClient(Permission[]).
/// </summary>
public enum Permission
{
    /// <summary>
    /// AdministerSystem is value 0 and so equals default(Permission). An unassigned Permission
    /// field or array slot reads as this member, not as "no permission".
    /// </summary>
    [Description("Perform system-level functions like configuring HTTP web hosting, the public URL, server nodes, maintenance mode, and server diagnostics")]
    AdministerSystem,
    
    /// <summary>
    /// Project members follow at 1 to 4: ProjectEdit, ProjectView, ProjectCreate, ProjectDelete.
    /// </summary>
    [Description("Edit project details")]
    ProjectEdit,
    
    [Description("View the details of projects")]
    ProjectView,
    
    [Description("Create projects")]
    ProjectCreate,
    
    [Description("Delete projects")]
    ProjectDelete,
    
    [Description("View the deployment process and channels associated with a project")]
    ProcessView,
    
    [Description("Edit the deployment process and channels associated with a project")]
    ProcessEdit,
    
    /// <summary>
    /// VariableEdit and VariableEditUnscoped are separate members, as are the two view members
    /// below. The enum declares no relation between scoped and unscoped access.
    /// </summary>
    [Description("Edit variables belonging to a project")]
    VariableEdit,
    
    [Description("Edit non-environment scoped variables belonging to a project")]
    VariableEditUnscoped,
    
    [Description("View variables belonging to a project or library variable set")]
    VariableView,
    
    [Description("View non-environment scoped variables belonging to a project")]
    VariableViewUnscoped,
    
    [Description("Create a release for a project")]
    ReleaseCreate,
    
    [Description("View a release of a project")]
    ReleaseView,
    
    [Description("Edit a release of a project")]
    ReleaseEdit,
    
    [Description("Delete a release of a project")]
    ReleaseDelete,
    
    /// <summary>
    /// Blocking and unblocking a release are separate members, so each can be granted without the
    /// other.
    /// </summary>
    [Description("Block a release from progressing to the next lifecycle phase")]
    DefectReport,
    
    [Description("Unblock a release so it can progress to the next phase")]
    DefectResolve,
    
    [Description("Deploy releases to target environments")]
    DeploymentCreate,
    
    [Description("Delete deployments")]
    DeploymentDelete,
    
    [Description("View deployments")]
    DeploymentView,

    [Description("View environments")]
    EnvironmentView,
    
    [Description("Create environments")]
    EnvironmentCreate,
    
    [Description("Edit environments")]
    EnvironmentEdit,
    
    [Description("Delete environments")]
    EnvironmentDelete,
    
    [Description("Create machines")]
    MachineCreate,
    
    [Description("Edit machines")]
    MachineEdit,
    
    [Description("View machines")]
    MachineView,
    
    [Description("Delete machines")]
    MachineDelete,
    
    [Description("View the artifacts created manually and during deployment")]
    ArtifactView,
    
    [Description("Manually create artifacts")]
    ArtifactCreate,
    
    [Description("Edit the details describing artifacts")]
    ArtifactEdit,
    
    [Description("Delete artifacts")]
    ArtifactDelete,

    [Description("View package feeds and the packages in them")]
    FeedView,

    [Description("View Events, including access to the Audit screen")]
    EventView,

    [Description("View library variable sets")]
    LibraryVariableSetView,
    
    [Description("Create library variable sets")]
    LibraryVariableSetCreate,
    
    [Description("Edit library variable sets")]
    LibraryVariableSetEdit,
    
    [Description("Delete library variable sets")]
    LibraryVariableSetDelete,

    [Description("View project groups")]
    ProjectGroupView,
    
    [Description("Create project groups")]
    ProjectGroupCreate,
    
    [Description("Edit project groups")]
    ProjectGroupEdit,
    
    [Description("Delete project groups")]
    ProjectGroupDelete,
    
    [Description("Create teams")]
    TeamCreate,

    [Description("View teams")]
    TeamView,

    [Description("Edit teams")]
    TeamEdit,

    [Description("Delete teams")]
    TeamDelete,

    [Description("View users")]
    UserView,

    [Description("Invite users to register accounts")]
    UserInvite,

    [Description("View other user's roles")]
    UserRoleView,

    [Description("Edit user role definitions")]
    UserRoleEdit,
    
    [Description("View summary-level information associated with a task")]
    TaskView,
    
    [Description("Explicitly create (run) server tasks")]
    TaskCreate,
    
    [Description("Cancel server tasks")]
    TaskCancel,
    
    [Description("Edit server tasks")]
    TaskEdit,
    
    [Description("Create deployments that are prioritized")]
    TaskPrioritize,
    
    [Description("View interruptions generated during deployments")]
    InterruptionView,
    
    [Description("Take responsibility for and submit interruptions generated during deployments")]
    InterruptionSubmit,
    
    /// <summary>
    /// A third interruption member, separate from InterruptionView and InterruptionSubmit. Holding
    /// it is a grant of its own, not implied by either of those.
    /// </summary>
    [Description("Take responsibility for and submit interruptions generated during deployments when the user is in a designated responsible team")]
    InterruptionViewSubmitResponsible,

    [Description("Push new packages to the built-in package repository")]
    BuiltInFeedPush,

    [Description("Replace or delete packages in the built-in package repository")]
    BuiltInFeedAdminister,

    [Description("Retrieve the contents of packages in the built-in package repository")]
    BuiltInFeedDownload,

    [Description("View step templates")]
    ActionTemplateView,
    
    [Description("Create step templates")]
    ActionTemplateCreate,

    [Description("Edit step templates")]
    ActionTemplateEdit,
    
    [Description("Delete step templates")]
    ActionTemplateDelete,

    [Description("Create lifecycles")]
    LifecycleCreate,
    
    [Description("View lifecycles")]
    LifecycleView,

    [Description("Edit lifecycles")]
    LifecycleEdit,

    [Description("Delete lifecycles")]
    LifecycleDelete,

    [Description("View accounts")]
    AccountView,

    [Description("Edit accounts")]
    AccountEdit,

    [Description("Create accounts")]
    AccountCreate,

    [Description("Delete accounts")]
    AccountDelete,
    
    [Description("Create tenants")]
    TenantCreate,
    
    [Description("Edit tenants")]
    TenantEdit,
    
    [Description("View tenants")]
    TenantView,

    [Description("Delete tenants")]
    TenantDelete,
    
    [Description("Create tag sets")]
    TagSetCreate,

    [Description("Edit tag sets")]
    TagSetEdit,

    [Description("Delete tag sets")]
    TagSetDelete,

    [Description("View telemetry data")]
    TelemetryView,

    [Description("Create health check policies")]
    MachinePolicyCreate,
    
    [Description("View health check policies")]
    MachinePolicyView,

    [Description("Edit health check policies")]
    MachinePolicyEdit,

    [Description("Delete health check policies")]
    MachinePolicyDelete,

    [Description("Create proxies")]
    ProxyCreate,
    
    [Description("View proxies")]
    ProxyView,

    [Description("Edit proxies")]
    ProxyEdit,

    [Description("Delete proxies")]
    ProxyDelete,

    [Description("Create subscriptions")]
    SubscriptionCreate,

    [Description("View subscriptions")]
    SubscriptionView,

    [Description("Edit subscriptions")]
    SubscriptionEdit,

    [Description("Delete subscriptions")]
    SubscriptionDelete,

    [Description("Create triggers")]
    TriggerCreate,

    [Description("View triggers")]
    TriggerView,

    [Description("Edit triggers")]
    TriggerEdit,

    [Description("Delete triggers")]
    TriggerDelete,
    
    [Description("View certificates")]
    CertificateView,
    
    [Description("Create certificates")]
    CertificateCreate,

    [Description("Edit certificates")]
    CertificateEdit,

    [Description("Delete certificates")]
    CertificateDelete,

    [Description("Export certificate private-keys")]
    CertificateExportPrivateKey,

    /// <summary>
    /// UserEdit sits far from the other user members; the list is not strictly grouped by area.
    /// Adding a member anywhere but the end renumbers every later member, so any numeric value held
    /// elsewhere would then name a different permission.
    /// </summary>
    [Description("Edit users")]
    UserEdit,

    /// <summary>
    /// Kept apart from AdministerSystem: server settings and system-level functions are distinct
    /// members.
    /// </summary>
    [Description("Configure server settings like Authentication, SMTP, and HTTP Security Headers")]
    ConfigureServer,

    /// <summary>
    /// FeedEdit is likewise apart from FeedView; only the names tie them together, not their
    /// positions.
    /// </summary>
    [Description("Edit feeds")]
    FeedEdit,

    [Description("View the workers in worker pools")]
    WorkerView,

    [Description("Edit workers and worker pools")]
    WorkerEdit,

    [Description("Edit spaces")]
    SpaceEdit,

    [Description("View spaces")]
    SpaceView,

    [Description("Delete spaces")]
    SpaceDelete,

    [Description("Create spaces")]
    SpaceCreate,

    [Description("Create/update build information")]
    BuildInformationPush,

    [Description("Replace or delete build information")]
    BuildInformationAdminister,

    [Description("View runbooks")]
    RunbookView,
    
    [Description("Edit runbooks")]
    RunbookEdit,
    
    [Description("View runbook runs")]
    RunbookRunView,
    
    [Description("Delete runbook runs")]
    RunbookRunDelete,
    
    [Description("Create runbook runs")]
    RunbookRunCreate,
    
    [Description("View Git credentials")]
    GitCredentialView,
    
    [Description("Edit Git credentials")]
    GitCredentialEdit,
    
    [Description("Delete archived event files")]
    EventRetentionDelete,
    
    [Description("View/list archived event files")]
    EventRetentionView,

    [Description("View Insights reports")]
    InsightsReportView,

    [Description("Create Insights reports")]
    InsightsReportCreate,

    [Description("Edit Insights reports")]
    InsightsReportEdit,

    [Description("Delete Insights reports")]
    InsightsReportDelete,

    /// <summary>
    /// One member covers create, edit, delete and override for freezes, so this enum cannot grant
    /// those actions separately.
    /// </summary>
    [Description("Create, edit, delete and override deployment freezes")]
    DeploymentFreezeAdminister,

    [Description("View deployment target tags")]
    TargetTagView,

    /// <summary>
    /// As with freezes, every change to target tags shares one member, while viewing has its own.
    /// </summary>
    [Description("Create, edit, delete deployment target tags")]
    TargetTagAdminister,

    [Description("View resources in the Platform Hub")]
    PlatformHubView,

    /// <summary>
    /// PlatformHubEdit likewise bundles create, edit and delete into one member.
    /// </summary>
    [Description("Create, edit, delete resources in the Platform Hub")]
    PlatformHubEdit,

    [Description("Administer retention policies")]
    RetentionAdminister,

    [Description("Create, edit, delete feature toggles")]
    FeatureToggleEdit,

    /// <summary>
    /// Read and Write are the final members, and their Descriptions tie them to gRPC clients.
    /// IUnScopedPrincipalFactory.GrpcClient is the method that takes a Permission array. Appending
    /// new members after Write leaves every existing number unchanged.
    /// </summary>
    [Description("Read access for a connected gRPC client")]
    Read,

    [Description("Write access for a connected gRPC client")]
    Write
}
