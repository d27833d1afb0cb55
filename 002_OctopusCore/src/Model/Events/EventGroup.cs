/*
 * Defines named sets of event categories. Each member lists its EventCategory values in an
 * EventCategories attribute and carries a FriendlyName label. A category may sit in several
 * groups; for example, MachineUnavailable appears in Machine, MachineCritical,
 * MachineUnavailableForDeployment and MachineHealthChanged. Groups are listed by hand, so a new
 * EventCategory joins no group until it is added to an attribute here. Members set no explicit
 * numbers, so their values follow declaration order.
 */
namespace Octopus.Core.Model.Events
{
    public enum EventGroup
    {
        [FriendlyName("Auto-deploy events")]
        [EventCategories(EventCategory.AutoDeployTriggerBlocked, EventCategory.AutoDeployTriggerSucceeded)]
        AutoDeploy,

        /// <summary>
        /// Each Critical group is a subset of the full group above it. Here the subset holds only
        /// the blocked trigger.
        /// </summary>
        [FriendlyName("Auto-deploy critical-events")]
        [EventCategories(EventCategory.AutoDeployTriggerBlocked)]
        AutoDeployCritical,

        [FriendlyName("Deployment events")]
        [EventCategories(
            EventCategory.DeploymentFailed,
            EventCategory.DeploymentQueued,
            EventCategory.DeploymentStarted,
            EventCategory.DeploymentSucceeded,
            EventCategory.GuidedFailureInterruptionRaised,
            EventCategory.ManualInterventionInterruptionRaised)]
        Deployment,

        /// <summary>
        /// This group keeps failures plus the manual intervention and guided failure interruptions,
        /// and drops queued, started and succeeded from Deployment.
        /// </summary>
        [FriendlyName("Deployment critical-events")]
        [EventCategories(EventCategory.DeploymentFailed,
            EventCategory.GuidedFailureInterruptionRaised,
            EventCategory.ManualInterventionInterruptionRaised)]
        DeploymentCritical,

        /// <summary>
        /// This group lists all ten machine categories, including MachineCleanupFailed, which
        /// EventCategory declares far from the rest.
        /// </summary>
        [FriendlyName("Machine events")]
        [EventCategories(EventCategory.MachineAdded,
            EventCategory.MachineCleanupFailed,
            EventCategory.MachineDeleted,
            EventCategory.MachineDeploymentRelatedPropertyWasUpdated,
            EventCategory.MachineDisabled,
            EventCategory.MachineEnabled,
            EventCategory.MachineHasWarnings,
            EventCategory.MachineHealthy,
            EventCategory.MachineUnavailable,
            EventCategory.MachineUnhealthy)]
        Machine,

        [FriendlyName("Machine critical-events")]
        [EventCategories(EventCategory.MachineCleanupFailed, EventCategory.MachineUnavailable)]
        MachineCritical,

        /// <summary>
        /// This group and the next split the enable and health categories into opposites: enabled,
        /// healthy or warning here, against disabled, unhealthy or unavailable in the next.
        /// </summary>
        [FriendlyName("Machine becomes available for deployment")]
        [EventCategories(EventCategory.MachineEnabled, EventCategory.MachineHealthy, EventCategory.MachineHasWarnings)]
        MachineAvailableForDeployment,

        [FriendlyName("Machine is no longer available for deployment")]
        [EventCategories(EventCategory.MachineDisabled,
            EventCategory.MachineUnhealthy,
            EventCategory.MachineUnavailable)]
        MachineUnavailableForDeployment,

        /// <summary>
        /// This group holds health results only, so enabling or disabling a machine does not count
        /// as a health change here.
        /// </summary>
        [FriendlyName("Machine health changed")]
        [EventCategories(EventCategory.MachineHealthy,
            EventCategory.MachineHasWarnings,
            EventCategory.MachineUnhealthy,
            EventCategory.MachineUnavailable)]
        MachineHealthChanged,

        /// <summary>
        /// This group and the next two share one shape: first warning, second warning, then
        /// expired.
        /// </summary>
        [FriendlyName("Certificate expiry events")]
        [EventCategories(
            EventCategory.CertificateExpiryFirstWarning,
            EventCategory.CertificateExpirySecondWarning,
            EventCategory.CertificateExpired)]
        CertificateExpiry,

        [FriendlyName("API key expiry events")]
        [EventCategories(EventCategory.ApiKeyExpiryFirstWarning,
            EventCategory.ApiKeyExpirySecondWarning,
            EventCategory.ApiKeyExpired)]
        ApiKeyExpiry,

        [FriendlyName("License key expiry events")]
        [EventCategories(EventCategory.LicenseKeyExpiryFirstWarning,
            EventCategory.LicenseKeyExpirySecondWarning,
            EventCategory.LicenseKeyExpired)]
        LicenseKeyExpiry,

        [FriendlyName("License usage events")]
        [EventCategories(EventCategory.LicenseUsageFirstWarning,
            EventCategory.LicenseUsageSecondWarning,
            EventCategory.LicenseUsageThirdWarning,
            EventCategory.LicenseUsageAtLimit)]
        LicenseUsage,

        [FriendlyName("Document events")]
        [EventCategories(EventCategory.Created, EventCategory.Modified, EventCategory.Deleted)]
        Document,

        [FriendlyName("Authentication banned events")]
        [EventCategories(EventCategory.LoginBanned, EventCategory.IpAddressBanned)]
        AuthenticationBanned,

        [FriendlyName("Build Information events")]
        [EventCategories(
            EventCategory.BuildInformationCreated,
            EventCategory.BuildInformationModified,
            EventCategory.BuildInformationDeleted)]
        BuildInformation,

        /// <summary>
        /// This group holds only creation success and failure; the other ephemeral environment
        /// failure categories are not included.
        /// </summary>
        [FriendlyName("Ephemeral environment events")]
        [EventCategories(
            EventCategory.EphemeralEnvironmentCreationSucceeded,
            EventCategory.EphemeralEnvironmentCreationFailed)]
        EphemeralEnvironments,

        [FriendlyName("Compliance Policy evaluated")]
        [EventCategories(
            EventCategory.CompliancePolicyEvaluatedCompliant,
            EventCategory.CompliancePolicyEvaluatedNonCompliantBlocked,
            EventCategory.CompliancePolicyEvaluatedNonCompliantWarned)]
        CompliancePolicyEvaluated
    }
}
