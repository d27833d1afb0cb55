/*
 * Holds one deployment endpoint's settings, which are fixed once built, since every setter is
 * private. The constructor turns the four optional identifiers into non-null strings: null, empty
 * or whitespace input becomes string.Empty. Each TryGet method then reports whether its identifier
 * was really supplied. The derived endpoint types pass their shared arguments through to this
 * constructor unchanged.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.ExecutionsV2.Machines.Endpoints;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionsEndpoint
{
    public ExecutionsEndpoint(
        DeploymentTargetType deploymentTargetType,
        bool hasDeploymentJournal,
        bool acquiresContainerDependencies,
        bool hasExpandableCertificate,
        bool runsOnWorker,
        bool scriptConsoleSupported,
        DeploymentActionContainer deploymentActionContainer,
        string? defaultWorkerPoolId,
        string? proxyId,
        string? thumbPrint,
        string? accountId)
    {
        DeploymentTargetType = deploymentTargetType;
        HasDeploymentJournal = hasDeploymentJournal;
        AcquiresContainerDependencies = acquiresContainerDependencies;
        HasExpandableCertificate = hasExpandableCertificate;
        RunsOnWorker = runsOnWorker;
        ScriptConsoleSupported = scriptConsoleSupported;
        DeploymentActionContainer = deploymentActionContainer;
        // A whitespace-only id such as "  " is stored as string.Empty rather than kept, so readers
        // never see null or blank-but-nonempty values here.
        DefaultWorkerPoolId = !string.IsNullOrWhiteSpace(defaultWorkerPoolId) ? defaultWorkerPoolId : string.Empty;
        ProxyId = !string.IsNullOrWhiteSpace(proxyId) ? proxyId : string.Empty;
        ThumbPrint = !string.IsNullOrWhiteSpace(thumbPrint) ? thumbPrint : string.Empty;
        AccountId = !string.IsNullOrWhiteSpace(accountId) ? accountId : string.Empty;
    }

    public DeploymentTargetType DeploymentTargetType { get; private set; }
    public bool HasDeploymentJournal { get; private set; }
    public bool AcquiresContainerDependencies { get; private set; }
    public bool HasExpandableCertificate { get; private set; }
    public bool RunsOnWorker { get; private set; }
    public bool ScriptConsoleSupported { get; private set; }
    public DeploymentActionContainer DeploymentActionContainer { get; private set; }
    public string DefaultWorkerPoolId { get; private set; }
    public string ProxyId { get; private set; }
    public string ThumbPrint { get; private set; }
    public string AccountId { get; private set; }

    /// <summary>
    /// The out value is always assigned, so on a false return the caller receives string.Empty
    /// rather than null.
    /// </summary>
    public bool TryGetAccountId(out string accountId)
    {
        accountId = AccountId;
        return !string.IsNullOrWhiteSpace(AccountId);
    }

    /// <summary>
    /// Follows the same pattern as TryGetAccountId: it returns false when no pool id was given and
    /// still hands back string.Empty.
    /// </summary>
    public bool TryGetDefaultWorkerPoolId(out string defaultWorkerPoolId)
    {
        defaultWorkerPoolId = DefaultWorkerPoolId;
        return !string.IsNullOrWhiteSpace(DefaultWorkerPoolId);
    }

    /// <summary>
    /// Returns false when the constructor received a null or blank proxy id.
    /// </summary>
    public bool TryGetProxyId(out string proxyId)
    {
        proxyId = ProxyId;
        return !string.IsNullOrWhiteSpace(ProxyId);
    }

    /// <summary>
    /// Returns false when no thumbprint was supplied; the out value is then string.Empty.
    /// </summary>
    public bool TryGetThumbPrint(out string thumbPrint)
    {
        thumbPrint = ThumbPrint;
        return !string.IsNullOrWhiteSpace(ThumbPrint);
    }
}
