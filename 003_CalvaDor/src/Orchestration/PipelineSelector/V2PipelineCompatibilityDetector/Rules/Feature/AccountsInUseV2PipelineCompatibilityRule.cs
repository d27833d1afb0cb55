/*
 * Decides whether a server task's deployment involves accounts, as one rule of the V2 pipeline
 * compatibility check. The instance entry point loads the task's process and manifest variable set
 * from the data provider, then hands them to the static DetectIncompatibilities, which does all
 * the classification. Step-package actions produce a blocking reason. Manifest variables
 * recognised by KnownVariableDetector produce a non-blocking account note, which mentions OIDC
 * when a deferred store query finds Oidc account types. Each ".OpenIdConnect.Jwt" variable that
 * has declarations adds a further OIDC note.
 */
using System.Collections.Immutable;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature;

public class AccountsInUseV2PipelineCompatibilityRule : IV2PipelineCompatibilityRule
{
    private readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskData;
    private readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
    private readonly IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore;

    /// <summary>
    /// The two variable names passed to KnownVariableDetector; how they are compared with manifest
    /// keys and actions is decided by that detector.
    /// </summary>
    public static readonly IReadOnlyList<string> VariablesCheckedByThisRule =
    [
        SpecialVariables.Action.Azure.AccountId,
        "Octopus.Action.AwsAccount.Variable"
    ];

    public AccountsInUseV2PipelineCompatibilityRule(ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskData,
        IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
        IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore)
    {
        this.compatibilityDetectorServerTaskData = compatibilityDetectorServerTaskData;
        this.accountDocumentStore = accountDocumentStore;
        this.platformHubAccountDocumentStore = platformHubAccountDocumentStore;
    }

    /// <summary>
    /// The process is fetched before the manifest, one after the other; the OIDC store lookup is
    /// not done here.
    /// </summary>
    public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
    {
        var process = await compatibilityDetectorServerTaskData.GetProcess(serverTask, cancellationToken);
        var manifest = await compatibilityDetectorServerTaskData.GetManifestVariableSet(serverTask, cancellationToken);

        // Wrapping the query in AsyncLazy keeps the account stores untouched unless
        // DetectIncompatibilities finds a known account variable and awaits it.
        var doAnyAccountsUseOidc = AsyncLazy.Create(DoAnyAccountsUseOidc);

        return await DetectIncompatibilities(process, manifest, doAnyAccountsUseOidc, cancellationToken);
    }

    /// <summary>
    /// Queries space accounts first and falls back to platform hub accounts only when none match,
    /// so a hit in the first store skips the second query. Any account whose type value contains
    /// the text "Oidc" counts.
    /// </summary>
    async Task<bool> DoAnyAccountsUseOidc(CancellationToken cancellationToken)
    {
        var anyDoAnyAccountsUseOidc = await accountDocumentStore.Query()
            .Where(a => a.AccountType.Value.Contains("Oidc"))
            .AnyAsync(cancellationToken);

        if (!anyDoAnyAccountsUseOidc)
            anyDoAnyAccountsUseOidc = await platformHubAccountDocumentStore.Query()
                .Where(a => a.AccountType.Value.Contains("Oidc"))
                .AnyAsync(cancellationToken);

        return anyDoAnyAccountsUseOidc;
    }

    /// <summary>
    /// Static and tolerant of nulls: a null process gives no actions, a null manifest gives an
    /// empty variable map, and a null lazy counts as "no OIDC accounts". With all three null, the
    /// result has two empty lists.
    /// </summary>
    public static async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilities(IProcess? process, VariableSet? manifest, AsyncLazy<bool>? doAnyAccountsUseOidc, CancellationToken cancellationToken)
    {
        var nonBlockingDetails = new List<RuleInformation>();
        var incompatibilityReasons = new List<IncompatibilityReason>();

        // Materialised once because the array is read again for every manifest key checked at the
        // next step.
        var actions = process?.GetAllResolvedActions().ToArray() ?? Array.Empty<DeploymentAction>();
        // However many actions come from step packages, only one blocking reason is added.
        if (actions.Any(a => a.IsFromStepPackage()))
            incompatibilityReasons.Add(IncompatibilityReason.Create(
                [EEPSFeatures.Accounts, EEPSFeatures.StepPackages],
                "One of the steps is from a step package and so may contribute accounts"));

        var manifestVariables = manifest?.AllVariablesRegardlessOfScope() ?? new Dictionary<string, List<VariableDeclaration>>();
        var manifestVariablesList = manifestVariables.Keys.ToArray();

        var variableChecker = new KnownVariableDetector(VariablesCheckedByThisRule.ToImmutableHashSet());
        // Any stops at the first recognised key, so at most one account note is added regardless
        // of how many variables match.
        if (manifestVariablesList.Any(key => variableChecker.IsKnownVariable(key, actions)))
        {
            // When the lazy is null, the short-circuit returns false without awaiting anything.
            var accountOidcAccountsPresent = doAnyAccountsUseOidc != null && await doAnyAccountsUseOidc.Value(cancellationToken);
            if (accountOidcAccountsPresent)
                nonBlockingDetails.Add(RuleInformation.Create([EEPSFeatures.Accounts, EEPSFeatures.AccountsOidc],
                    "One of the variables is known to contribute accounts and OIDC accounts are present"));
            else
                nonBlockingDetails.Add(RuleInformation.Create(EEPSFeatures.Accounts,
                    "One of the variables is known to contribute accounts"));
        }

        //if the variable .OpenIdConnect.Jwt Exists we don't know for sure if we will use it, so we just report that it might use Oidc
        foreach (var r in manifestVariables)
            if (r.Key.EndsWith(".OpenIdConnect.Jwt") && !r.Value.IsNullOrEmpty())
                nonBlockingDetails.Add(RuleInformation.Create(EEPSFeatures.AccountsOidc, "Open Id token might be in use"));

        // nonBlockingDetails can hold several identical "Open Id token" notes, one per matching
        // key, alongside the account note; incompatibilityReasons holds at most the step-package
        // reason.
        return V2PipelineCompatibilityRuleResult.From(nonBlockingDetails, incompatibilityReasons);
    }

    /// <summary>
    /// Fixed identifier for this rule, independent of the class name.
    /// </summary>
    public string RuleName()
    {
        return "AccountsInUse";
    }
}
