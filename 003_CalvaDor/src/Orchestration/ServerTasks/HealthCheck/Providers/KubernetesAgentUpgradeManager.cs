/*
 * Finds out whether a Kubernetes agent or its permissions controller has a newer Helm chart, and
 * upgrades the agent. Each version lookup runs a bash script on the agent's own cluster through
 * the ad-hoc action dispatcher. The script asks the registry for the newest matching chart and
 * hands it back as a Version output variable, and the result is kept in the memory cache for an
 * hour per key. The status methods compare the caller's current version with that cached latest
 * value. The upgrade method picks a target major stream, looks up its newest version the same way,
 * then runs an embedded upgrade script with that version filled in.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using Octopus.Shared;
using Octopus.Time;
using Octopus.Variables;
using Octopus.Versioning;
using Octopus.Versioning.Semver;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class KubernetesAgentUpgradeManager : IKubernetesAgentUpgradeManager
    {
        /// <summary>
        /// OCI chart location used by the agent version lookup script and substituted for the
        /// {{KubernetesAgentOciRegistry}} placeholder in the upgrade script.
        /// </summary>
        private const string KubernetesAgentOciRegistry = "oci://registry-1.docker.io/octopusdeploy/kubernetes-agent";
        private const string OctopusPermissionsControllerOciRegistry = "oci://registry-1.docker.io/octopusdeploy/octopus-permissions-controller-chart";

        IKubernetesAgentSupportedVersion supportedVersion;
        /// <summary>
        /// Lifetime of each cached latest-version lookup, set to one hour in the constructor; both
        /// cache methods add it to the injected clock's current UTC time to get an absolute expiry.
        /// </summary>
        readonly TimeSpan cachedValueValidFor;
        private readonly IMemoryCache memoryCache;
        private readonly IClock clock;
        private readonly IAdHocActionDispatcher adHocActionDispatcher;
        private readonly Extensibility.HostServices.Diagnostics.ITaskLogFactory taskLogFactory;
        private readonly ITaskLogStack taskLogStack;
        /// <summary>
        /// Prepends bash helper functions to a script body so the script can call
        /// set_octopusvariable, which prints a setVariable service message with the name and value
        /// each base64-encoded; the callers read these back from the run result's output variables.
        /// </summary>
        private readonly Func<string, string> setOctopusVariableFunctionInjector;
        private readonly IEndpointService endpointService;

        public KubernetesAgentUpgradeManager(IMemoryCache memoryCache,
                                             IClock clock,
                                             IAdHocActionDispatcher adHocActionDispatcher,
                                             Extensibility.HostServices.Diagnostics.ITaskLogFactory taskLogFactory,
                                             ITaskLogStack taskLogStack,
                                             IEndpointService endpointService,
                                             IKubernetesAgentSupportedVersion supportedVersion)
        {
            this.supportedVersion = supportedVersion;
            cachedValueValidFor = TimeSpan.FromHours(1);
            this.memoryCache = memoryCache;
            this.clock = clock;
            this.adHocActionDispatcher = adHocActionDispatcher;
            this.taskLogFactory = taskLogFactory;
            this.taskLogStack = taskLogStack;
            setOctopusVariableFunctionInjector = content =>
            {
                // An empty first or second argument leaves the name or value attribute out
                // entirely, so a lookup that finds no version emits a message without a value.
                const string function = @"function encode_servicemessagevalue
{
    echo -n ""$1"" | openssl enc -base64 -A;
}
function set_octopusvariable
{
    MESSAGE=""##octopus[setVariable"";
    if [ -n ""$1"" ]; then
        MESSAGE=""$MESSAGE name='$(encode_servicemessagevalue ""$1"")'"";
    fi
    if [ -n ""$2"" ]; then
        MESSAGE=""$MESSAGE value='$(encode_servicemessagevalue ""$2"")'"";
    fi
    MESSAGE=""$MESSAGE]"";
    echo $MESSAGE;
}
";

                return function + content;
            };
            this.endpointService = endpointService;
        }

        /// <summary>
        /// Agents older than this can't jump to a newer major and are kept within their own major
        /// stream; a new instance is built on every read.
        /// </summary>
        public IVersion MinimumMigratableVersion => VersionFactory.CreateSemanticVersion(1, 18, 0);

        public async Task UpgradeAgentToLatestApprovedMajorVersion(Machine machine,
                                                                   IVersion current,
                                                                   string helmRelease,
                                                                   string @namespace,
                                                                   CancellationToken cancellationToken)
        {
            var comparer = new VersionComparer();
            // Example: current 1.17.2 compares below 1.18.0, so the target stays in major 1;
            // 1.18.0 or later may move to the server's supported major.
            var versionIsBeforeMigrationCutOff = comparer.Compare(current, MinimumMigratableVersion) < 0;
            var canMigrateAcrossMajorVersion = !versionIsBeforeMigrationCutOff;

            // Binds the log to the correlation ID of the task log on top of the stack, so upgrade
            // messages land in the running task's log.
            var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);

            taskLog.Info($"Current Agent Version {current}");

            if (versionIsBeforeMigrationCutOff)
            {
                taskLog.Info($"The current version of the agent is below the minimum version ({MinimumMigratableVersion}) which is able to be migrated to the latest version.  It will be updated to the minimum migratable version before then upgrading to the latest version.");
            }

            var latestSupportedMajorVersion = await supportedVersion.Major(cancellationToken);
            // Example: current 2.4.0 with a supported major of 3 looks up the newest 3.x.x chart,
            // while current 1.10.0 looks up the newest 1.x.x. A major above the supported one, or
            // a failed lookup, gives null.
            var latestAgentVersion = await TryGetLatestSupportedMajorVersion(machine, canMigrateAcrossMajorVersion ? latestSupportedMajorVersion : current.Major, cancellationToken);
            if (latestAgentVersion == null)
            {
                taskLog.Info("Unable to determine latest version of the agent");
                // A null latest version ends the upgrade with an exception after logging, so the
                // upgrade script never runs.
                throw new InvalidOperationException("Cannot retrieve latest version of Helm Chart, so can't upgrade");
            }

            taskLog.Info($"Attempting to upgrade agent to version '{latestAgentVersion}");
            taskLog.Info("Upgrading agent and automatically migrating existing values to latest schema");
            await MigrateAndUpgradeAgent(machine, helmRelease, @namespace, latestAgentVersion, cancellationToken);
        }

        /// <summary>
        /// UpgradeStatus is used to determine if there is an upgrade available:
        /// 1. On every health check, it reads the agents current version
        /// 2. Checks what the latest supported major version of the agent is, given the server version
        /// </summary>
        /// <returns>Upgrade status for the agent</returns>
        public async Task<UpgradeStatus> GetUpgradeStatus(Machine machine, IVersion current, CancellationToken cancellationToken)
        {
            // A null current version means nothing was read from the agent, so no upgrade is
            // reported.
            if (current == null)
            {
                return UpgradeStatus.None;
            }

            var ourMajorVersion = await supportedVersion.Major(cancellationToken);
            // Taking the larger major means an agent already above the server's supported major
            // asks for its own stream, which TryGetLatestSupportedMajorVersion answers with null,
            // giving None. Example: server major 2 and agent 3.1.0 give 3 > 2, so None; agent
            // 1.5.0 gives 2, so it is compared with the newest 2.x.x.
            var latest = await TryGetLatestSupportedMajorVersion(machine, Math.Max(ourMajorVersion, current.Major), cancellationToken);

            // Equal or newer agents report None; the checks below then name the most significant
            // part that is behind.
            if (latest == null || current.CompareTo(latest) >= 0)
            {
                return UpgradeStatus.None;
            }

            // Example: 1.5.0 against 2.0.3 is Major, 2.1.4 against 2.3.0 is Minor, and 2.3.0
            // against 2.3.2 is Patch.
            if (current.Major < latest.Major)
            {
                return UpgradeStatus.Major;
            }

            if (current.Minor < latest.Minor)
            {
                return UpgradeStatus.Minor;
            }

            if (current.Patch < latest.Patch)
            {
                return UpgradeStatus.Patch;
            }

            // Reached only when major, minor and patch are equal yet the current version still
            // compares lower, for example through a prerelease label.
            return UpgradeStatus.None;
        }

        /// <summary>
        /// Any older permissions controller counts as a Patch upgrade whatever part differs, so
        /// 0.4.0 against 1.0.0 still gives Patch; unlike the agent check, no major-stream limit
        /// applies.
        /// </summary>
        public async Task<UpgradeStatus> GetPermissionsControllerUpgradeStatus(Machine machine, IVersion current, CancellationToken cancellationToken)
        {
            if (current == null)
            {
                return UpgradeStatus.None;
            }

            var latest = await GetLatestOctopusPermissionsControllerVersionWithCache(machine, cancellationToken);
            if (latest == null || current.CompareTo(latest) >= 0)
            {
                return UpgradeStatus.None;
            }

            return UpgradeStatus.Patch;
        }

        /// <summary>
        /// A major above the server's supported one returns before any script is dispatched;
        /// otherwise the answer comes from the per-major cache.
        /// </summary>
        private async Task<IVersion?> TryGetLatestSupportedMajorVersion(Machine machine, int majorVersion, CancellationToken cancellationToken)
        {
            var ourMajorVersion = await supportedVersion.Major(cancellationToken);

            if (majorVersion > ourMajorVersion)
            {
                // We're not able to go any higher than this on our server so let's not suggest something
                return null;
            }

            return await GetLatestVersionInMajorStreamWithCache(majorVersion, machine, cancellationToken);
        }

        /// <summary>
        /// Fills the placeholders of the embedded upgrade-agent.sh resource by plain text
        /// replacement, so each value enters the script exactly as passed, then runs it on the
        /// agent's cluster; the run result is not examined here.
        /// </summary>
        private async Task MigrateAndUpgradeAgent(Machine machine, string helmRelease, string @namespace, IVersion version, CancellationToken cancellationToken)
        {
            var script = ResourceReader.Read<KubernetesAgentUpgradeManager>("Scripts.upgrade-agent.sh")
                .Replace("{{helmRelease}}", helmRelease)
                .Replace("{{KubernetesAgentOciRegistry}}", KubernetesAgentOciRegistry)
                .Replace("{{version}}", version.ToString())
                .Replace("{{namespace}}", @namespace);

            await RunRawBashScript(machine, script, cancellationToken);
        }

        /// <summary>
        /// One cache entry per major, e.g.
        /// KubernetesAgentUpgradeManager_LatestAgentVersionInMajorStream_2. The key holds no
        /// machine, so whichever machine first misses the cache supplies the value every machine
        /// gets for the hour, and a null from a failed lookup is stored the same way.
        /// </summary>
        private async Task<IVersion?> GetLatestVersionInMajorStreamWithCache(int majorVersion, Machine machine, CancellationToken cancellationToken)
        {
            var cacheKey = $"{nameof(KubernetesAgentUpgradeManager)}_LatestAgentVersionInMajorStream_{majorVersion}";
            var latestVersionInMajorStream = await memoryCache.GetOrCreateAsync(cacheKey, async entry =>
            {
                entry.AbsoluteExpiration = clock.GetUtcTime().Add(cachedValueValidFor);
                return await GetLatestVersionInMajorStream(majorVersion, machine, cancellationToken);
            });

            return latestVersionInMajorStream;
        }

        private async Task<IVersion?> GetLatestVersionInMajorStream(int majorVersion, Machine machine, CancellationToken ct)
        {
            // The script uses the /tmp/agent_upgrade config when that directory exists and asks
            // helm for the chart matching '<major>.*.*'. It keeps the second space-separated field
            // of the 'version:' line, strips whitespace and stores the result as Version. The
            // double braces in {{print $2}} are needed because this string is interpolated; they
            // reach awk as single braces.
            var script = setOctopusVariableFunctionInjector($@"CONFIG_FILE=""/root/agent_upgrade/config.json""
if [ -d ""/tmp/agent_upgrade"" ]; then CONFIG_FILE=""/tmp/agent_upgrade/config.json""; fi
echo ""Fetching latest Kubernetes Agent Version information""
helm_output=""$(helm show --debug --registry-config $CONFIG_FILE chart {KubernetesAgentOciRegistry} \
--version '{majorVersion}.*.*' 2>&1)""
echo ""$helm_output""
version=""$(echo ""$helm_output"" | \
grep '^version:' | awk -F'[ ]' '{{print $2}}' | tr -d '\n\t\r ')""
echo ""Found version $version of the Kubernetes Agent""
set_octopusvariable {"Version"} $version");

            var runResult = await RunRawBashScript(machine, script, ct);
            // A result counts only with exit code zero and a non-null Version value, which is then
            // parsed as a semantic version; every other outcome gives null.
            if (runResult != null
                && runResult.ExitCode == 0
                && runResult.OutputVariables.TryGetValue("Version", out var octopusVersionVariable)
                && octopusVersionVariable.Value != null)
            {
#pragma warning disable CS0612
                return VersionFactory.TryCreateSemanticVersion(octopusVersionVariable.Value, false);
#pragma warning restore CS0612
            }

            return null;
        }

        private async Task<IVersion?> GetLatestOctopusPermissionsControllerVersionWithCache(Machine machine, CancellationToken cancellationToken)
        {
            // A single key shared by all machines, with the same one-hour absolute expiry as the
            // agent lookup.
            var cacheKey = $"{nameof(KubernetesAgentUpgradeManager)}_LatestOctopusPermissionsControllerVersion";
            var latestVersionInMajorStream = await memoryCache.GetOrCreateAsync(cacheKey, async entry =>
            {
                entry.AbsoluteExpiration = clock.GetUtcTime().Add(cachedValueValidFor);
                return await GetLatestOctopusPermissionsControllerVersion(machine, cancellationToken);
            });

            return latestVersionInMajorStream;
        }

        private async Task<IVersion?> GetLatestOctopusPermissionsControllerVersion(Machine machine, CancellationToken ct)
        {
            // Same pipeline as the agent lookup, but with no version constraint and with --devel,
            // so helm also considers prerelease charts; this string is not interpolated, so awk's
            // braces stay single.
            var script = setOctopusVariableFunctionInjector(@"CONFIG_FILE=""/root/agent_upgrade/config.json""
if [ -d ""/tmp/agent_upgrade"" ]; then CONFIG_FILE=""/tmp/agent_upgrade/config.json""; fi
echo ""Fetching latest Octopus Permissions Controller Version information""
helm_output=""$(helm show --debug --registry-config $CONFIG_FILE chart oci://registry-1.docker.io/octopusdeploy/octopus-permissions-controller-chart --devel 2>&1)""
echo ""$helm_output""
version=""$(echo ""$helm_output"" | \
grep '^version:' | awk -F'[ ]' '{print $2}' | tr -d '\n\t\r ')""
echo ""Found version $version of the Octopus Permissions Controller""
set_octopusvariable Version $version");

            var runResult = await RunRawBashScript(machine, script, ct);
            if (runResult != null
                && runResult.ExitCode == 0
                && runResult.OutputVariables.TryGetValue("Version", out var octopusVersionVariable)
                && octopusVersionVariable.Value != null)
            {
#pragma warning disable CS0612
                return VersionFactory.TryCreateSemanticVersion(octopusVersionVariable.Value, false);
#pragma warning restore CS0612
            }

            return null;
        }

        /// <summary>
        /// Every script in this class runs through here. The machine is mapped to the execution
        /// model using the endpoint service, and the script is dispatched as a raw bash command
        /// whose script pod uses the octopus-agent-auto-upgrader service account; callers read the
        /// returned exit code and output variables.
        /// </summary>
        private async Task<IActionHandlerResult> RunRawBashScript(Machine machine,
                                                                  string script,
                                                                  CancellationToken cancellationToken)
        {
            var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);

            ExecutionsMachine executionsMachine = MapFromMachineToExecutionsMachine.Map(machine, endpointService);

            var dispatchResult = await adHocActionDispatcher.Dispatch(
                executionsMachine,
                new ActionHandlerCommandBuilder(ctx => ctx.RawShellCommand()
                                                          .WithScript(ScriptSyntax.Bash, script)
                                                          .WithKubernetesScriptPodServiceAccountName("octopus-agent-auto-upgrader")),
                taskLog,
                cancellationToken);

            return dispatchResult;
        }
    }
}
