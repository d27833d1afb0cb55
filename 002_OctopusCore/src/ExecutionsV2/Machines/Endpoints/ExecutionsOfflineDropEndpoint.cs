/*
 * Describes an offline drop endpoint: where the drop goes, a sensitive password and two optional
 * directories. The inherited settings can only be set at construction. The password and the
 * directory properties, however, have public setters, so they can be replaced after the object is
 * built. The destination is stored as given.
 */
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionsOfflineDropEndpoint : ExecutionsEndpoint
{
    public ExecutionsOfflineDropEndpoint(DeploymentTargetType deploymentTargetType,
        bool hasDeploymentJournal,
        bool acquiresContainerDependencies,
        bool hasExpandableCertificate,
        bool runsOnWorker,
        bool scriptConsoleSupported,
        DeploymentActionContainer deploymentActionContainer,
        string? defaultWorkerPoolId,
        string? proxyId,
        string? thumbPrint,
        string? accountId,
        ExecutionsOfflineDropDestination offlineDropDestination,
        SensitiveString sensitiveVariablesEncryptionPassword,
        string? applicationsDirectory,
        string? octopusWorkingDirectory)
        : base(deploymentTargetType, hasDeploymentJournal, acquiresContainerDependencies, hasExpandableCertificate, runsOnWorker, scriptConsoleSupported, deploymentActionContainer, defaultWorkerPoolId, proxyId,
            thumbPrint, accountId)
    {
        // The property shares its name with its type, so in this class
        // ExecutionsOfflineDropDestination refers to the property.
        ExecutionsOfflineDropDestination = offlineDropDestination;
        SensitiveVariablesEncryptionPassword = sensitiveVariablesEncryptionPassword;
        ApplicationsDirectory = applicationsDirectory;
        OctopusWorkingDirectory = octopusWorkingDirectory;
    }

    public ExecutionsOfflineDropDestination ExecutionsOfflineDropDestination { get; private set; }
    /// <summary>
    /// The setter is public, unlike the base properties, so any holder of the endpoint can swap the
    /// password.
    /// </summary>
    public SensitiveString SensitiveVariablesEncryptionPassword { get; set; }
    public string? ApplicationsDirectory { get; set; }
    public string? OctopusWorkingDirectory { get; set; }
}
