/*
 * Lists the kinds of audit event the model can record. Each member carries a FriendlyName
 * attribute holding its display label. Some members also carry AppliesTo, which names the document
 * type the event concerns: Machine, IndexedPackage, Release, RunbookSnapshot, RunbookRun or User.
 * EventGroup, in the same namespace, gathers these members into sets by naming them in
 * EventCategories attributes. No member sets a number, so each takes its position counting from
 * zero. Inserting or reordering members therefore changes the number of every later member, which
 * matters wherever the number rather than the name is kept.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Model.Events
{
    public enum EventCategory
    {
        /// <summary>
        /// These three generic document lifecycle events are the only members of the Document group
        /// in EventGroup.
        /// </summary>
        [FriendlyName("Document created")] Created,

        [FriendlyName("Document modified")] Modified,

        [FriendlyName("Document deleted")] Deleted,

        /// <summary>
        /// This member belongs to the Deployment group, even though it is declared apart from the
        /// other deployment outcomes further down.
        /// </summary>
        [FriendlyName("Deployment queued")] DeploymentQueued,

        /// <summary>
        /// This is a separate member from DeploymentCanceled and from TaskCancellationRequested.
        /// None of the three appears in any EventGroup.
        /// </summary>
        [FriendlyName("Task cancelled")] TaskCanceled,

        [FriendlyName("Comment")] Comment,

        [FriendlyName("Export complete")] Exported,

        [FriendlyName("Import complete")] Imported,

        [FriendlyName("Project export queued")]
        ProjectExportQueued,

        [FriendlyName("Project export complete")]
        ProjectExportCompleted,

        [FriendlyName("Project import queued")]
        ProjectImportQueued,

        [FriendlyName("Project import complete")]
        ProjectImportCompleted,

        /// <summary>
        /// These machine events are tagged AppliesTo(Machine). All ten Machine categories, from
        /// this one down to MachineCleanupFailed, together make up the Machine group.
        /// </summary>
        [FriendlyName("Machine created")]
        [AppliesTo(typeof(Machine))]
        MachineAdded,

        [FriendlyName("Machine deleted")] MachineDeleted,

        [FriendlyName("Machine enabled")]
        [AppliesTo(typeof(Machine))]
        MachineEnabled,

        [FriendlyName("Machine disabled")]
        [AppliesTo(typeof(Machine))]
        MachineDisabled,

        [FriendlyName("Machine deployment-related property modified")]
        [AppliesTo(typeof(Machine))]
        MachineDeploymentRelatedPropertyWasUpdated,

        /// <summary>
        /// These are the four health results. Healthy and HasWarnings count towards
        /// MachineAvailableForDeployment, Unhealthy and Unavailable count towards
        /// MachineUnavailableForDeployment, and all four form MachineHealthChanged.
        /// </summary>
        [FriendlyName("Machine found healthy")]
        [AppliesTo(typeof(Machine))]
        MachineHealthy,

        [FriendlyName("Machine found to have warnings")]
        [AppliesTo(typeof(Machine))]
        MachineHasWarnings,

        [FriendlyName("Machine found to be unhealthy")]
        [AppliesTo(typeof(Machine))]
        MachineUnhealthy,

        [FriendlyName("Machine found to be unavailable")]
        [AppliesTo(typeof(Machine))]
        MachineUnavailable,

        /// <summary>
        /// These are the deployment outcomes. Started, Succeeded and Failed belong to the
        /// Deployment group, while Resumed, Canceled and DeploymentPreconditionEvaluated below
        /// belong to no group.
        /// </summary>
        [FriendlyName("Deployment started")] DeploymentStarted,

        [FriendlyName("Deployment resumed")] DeploymentResumed,

        [FriendlyName("Deployment succeeded")] DeploymentSucceeded,

        [FriendlyName("Deployment failed")] DeploymentFailed,

        [FriendlyName("Deployment canceled")] DeploymentCanceled,

        [FriendlyName("Deployment precondition evaluated")]
        DeploymentPreconditionEvaluated,

        /// <summary>
        /// Both trigger results form AutoDeploy, but only the blocked result is also in
        /// AutoDeployCritical.
        /// </summary>
        [FriendlyName("Auto-deploy trigger succeeded")]
        AutoDeployTriggerSucceeded,

        [FriendlyName("Auto-deploy trigger blocked")]
        AutoDeployTriggerBlocked,

        [FriendlyName("Machine cleanup failed")]
        [AppliesTo(typeof(Machine))]
        MachineCleanupFailed,

        /// <summary>
        /// The manual intervention and guided failure interruptions sit in both Deployment and
        /// DeploymentCritical. The pull request and Argo CD interruptions below are in neither
        /// group.
        /// </summary>
        [FriendlyName("Manual intervention interruption raised")]
        ManualInterventionInterruptionRaised,

        [FriendlyName("Guided failure interruption raised")]
        GuidedFailureInterruptionRaised,
        
        [FriendlyName("Pull request completion interruption raised")]
        PullRequestCompletionInterruptionRaised,

        [FriendlyName("Argo CD application sync interruption raised")]
        ArgoCDApplicationSyncInterruptionRaised,

        // warning on a certificate expiring in 20 days
        [FriendlyName("Certificate expiry 20-day warning")]
        CertificateExpiryFirstWarning,

        // warning on a certificate expiring in 10 days
        [FriendlyName("Certificate expiry 10-day warning")]
        CertificateExpirySecondWarning,

        [FriendlyName("Certificate expired")]
        CertificateExpired,

        [FriendlyName("Certificate private-key exported")]
        CertificatePrivateKeyExported,

        [FriendlyName("Certificate replaced")]
        CertificateReplaced,

        // warning on an API key expiring in 20 days
        [FriendlyName("API key expiry 20-day warning")]
        ApiKeyExpiryFirstWarning,

        // warning on a API key expiring in 10 days
        [FriendlyName("API key expiry 10-day warning")]
        ApiKeyExpirySecondWarning,

        [FriendlyName("API key expired")]
        ApiKeyExpired,

        // warning on a license key expiring in 20 days
        [FriendlyName("License key expiry 20-day warning")]
        LicenseKeyExpiryFirstWarning,

        // warning on a license key expiring in 10 days
        [FriendlyName("License key expiry 10-day warning")]
        LicenseKeyExpirySecondWarning,

        [FriendlyName("License key expired")]
        LicenseKeyExpired,

        /// <summary>
        /// By their labels, the usage thresholds rise through 80, 90 and 95 percent before AtLimit.
        /// All four form the LicenseUsage group.
        /// </summary>
        [FriendlyName("License usage at 80% warning")]
        LicenseUsageFirstWarning,

        [FriendlyName("License usage at 90% warning")]
        LicenseUsageSecondWarning,

        [FriendlyName("License usage at 95% warning")]
        LicenseUsageThirdWarning,

        [FriendlyName("License usage at limit")]
        LicenseUsageAtLimit,

        /// <summary>
        /// These package events are tagged AppliesTo(IndexedPackage). None of the five is listed in
        /// any EventGroup.
        /// </summary>
        [FriendlyName("Package deleted by package repository retention policy")]
        [AppliesTo(typeof(NuGet.IndexedPackage))]
        PackageDeletedByRetention,

        [FriendlyName("Package deleted by package repository index sync")]
        [AppliesTo(typeof(NuGet.IndexedPackage))]
        PackageDeletedByRepositoryReIndexing,

        [FriendlyName("Package replaced")]
        [AppliesTo(typeof(NuGet.IndexedPackage))]
        PackageReplaced,

        [FriendlyName("Package added to built-in feed")]
        [AppliesTo(typeof(NuGet.IndexedPackage))]
        PackageAdded,

        [FriendlyName("Package deleted from built-in feed")]
        [AppliesTo(typeof(NuGet.IndexedPackage))]
        PackageDeleted,

        /// <summary>
        /// This member is tagged AppliesTo(Release), as are ReleaseCreated and
        /// ReleaseCreatedByGitTrigger near the end.
        /// </summary>
        [FriendlyName("Release deleted by retention policy")]
        [AppliesTo(typeof(Release))]
        ReleaseDeletedByRetention,

        /// <summary>
        /// LoginBanned and IpAddressBanned form AuthenticationBanned. Login success and login
        /// failure stay outside every group.
        /// </summary>
        [FriendlyName("Login banned")] LoginBanned,
        [FriendlyName("Login succeeded")] LoginSucceeded,
        [FriendlyName("Login failed")] LoginFailed,
        [FriendlyName("IP address banned")] IpAddressBanned,

        /// <summary>
        /// These three members make up the whole BuildInformation group.
        /// </summary>
        [FriendlyName("Build Information created")]
        BuildInformationCreated,

        [FriendlyName("Build Information modified")]
        BuildInformationModified,

        [FriendlyName("Build Information deleted")]
        BuildInformationDeleted,

        /// <summary>
        /// These runbook run progress events mirror the deployment ones, but no EventGroup lists
        /// them.
        /// </summary>
        [FriendlyName("RunbookRun started")] RunbookRunStarted,

        [FriendlyName("RunbookRun resumed")] RunbookRunResumed,

        [FriendlyName("RunbookRun succeeded")] RunbookRunSucceeded,

        [FriendlyName("RunbookRun failed")] RunbookRunFailed,

        [FriendlyName("RunbookRun queued")] RunbookRunQueued,

        /// <summary>
        /// The runbook retention and publishing events carry AppliesTo with either RunbookSnapshot
        /// or RunbookRun.
        /// </summary>
        [FriendlyName("Runbook snapshot deleted by retention policy")]
        [AppliesTo(typeof(RunbookSnapshot))]
        RunbookSnapshotDeletedByRetention,

        [FriendlyName("Runbook run deleted by retention policy")]
        [AppliesTo(typeof(RunbookRun))]
        RunbookRunDeletedByRetention,

        [FriendlyName("Runbook snapshot published")]
        [AppliesTo(typeof(RunbookSnapshot))]
        RunbookSnapshotPublished,

        [FriendlyName("File downloaded")] Downloaded,

        [FriendlyName("Artifact content modified")]
        ArtifactContentModified,

        [FriendlyName("Attachment deleted")] AttachmentsDeleted,

        [FriendlyName("User password changed")]
        [AppliesTo(typeof(Users.User))]
        UserPasswordChanged,

        /// <summary>
        /// Creation success and creation failure form EphemeralEnvironments. The
        /// deployment-creation failure here and the connection test failure near the end are not
        /// part of that group.
        /// </summary>
        [FriendlyName("Ephemeral environment creation failed")]
        EphemeralEnvironmentCreationFailed,

        [FriendlyName("Ephemeral environment creation succeeded")]
        EphemeralEnvironmentCreationSucceeded,

        [FriendlyName("Ephemeral environment automatic deployment creation failed")]
        EphemeralEnvironmentDeploymentCreationFailed,

        /// <summary>
        /// These three evaluation outcomes together make up the CompliancePolicyEvaluated group.
        /// </summary>
        [FriendlyName("Compliance Policy evaluated as compliant")]
        CompliancePolicyEvaluatedCompliant,

        [FriendlyName("Compliance Policy evaluated as non-compliant with blocked outcome")]
        CompliancePolicyEvaluatedNonCompliantBlocked,
        
        [FriendlyName("Compliance Policy evaluated as non-compliant with warning outcome")]
        CompliancePolicyEvaluatedNonCompliantWarned,

        [FriendlyName("General")]
        General,

        [FriendlyName("Configuration changed")]
        ConfigChanged,

        [FriendlyName("Errored")]
        Errored,

        [FriendlyName("Permanent")]
        Permanent,

        [FriendlyName("Task cancellation requested")]
        TaskCancellationRequested,

        [FriendlyName("Release created")]
        [AppliesTo(typeof(Release))]
        ReleaseCreated,

        [FriendlyName("Release created by Git trigger")]
        [AppliesTo(typeof(Release))]
        ReleaseCreatedByGitTrigger,

        [FriendlyName("Feature toggle first use")]
        FeatureToggleFirstUse,

        [FriendlyName("Ephemeral environment creation connection test failed")]
        EphemeralEnvironmentCreationConnectionTestFailure,

        [FriendlyName("Account created")]
        AccountCreated,

        [FriendlyName("Account modified")]
        AccountUpdated,
    }
}
