/*
 * Fills bash script templates for docker image pulls, network creation, container stop and
 * removal, and container run or create, by replacing double-brace placeholders with command-line
 * fragments. Each public method reads the step's variables from the target manifest, or the feed
 * for pulls. It hands them to small static helpers that each render one group of docker flags from
 * plain strings or JSON-encoded dictionaries. Helpers return an empty string when their variable
 * is unset, so the joined option strings may hold runs of spaces. The label keys written by
 * GetLabelArgs are the same keys GetFilterArgs later matches when containers are stopped.
 */
namespace Octopus.Worker.Scripting
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Core.Model.Docker;
    using Core.Model.Feed;
    using Core.Model.Variables;
    using Core.Packages;
    using Newtonsoft.Json;
    using Octostache;
    using Shared.Util;
    using Shared.Variables;

    /// <summary>
    /// Creates bash script for docker command line actions
    /// </summary>    
    public class DockerScriptBuilder
    {
        /// <summary>
        /// The registry address is RegistryPath when that is set, otherwise the host of the feed
        /// URI; the login line is filled in only for feeds with a username.
        /// </summary>
        public string Pull(string template, string packageId, string packageVersion, DockerFeed feed)
        {
            var repoPath = feed.RegistryPath;
            if (string.IsNullOrEmpty(feed.RegistryPath))
            {
                var feedUri = new Uri(feed.FeedUri);
                repoPath = feedUri.Host;
                if (feedUri.Port != 443)
                {
                    repoPath = $"{repoPath}:{feedUri.Port}";
                }
            }

            return template.Replace("{{PackageId}}", packageId)
                .Replace("{{PackageVersion}}", packageVersion)
                .Replace("{{FeedId}}", feed.Id)
                .Replace("{{FeedUri}}", repoPath)
                .Replace("{{LoginTemplate}}", LoginTemplate(repoPath, feed.Username, feed.Password))
                .ToString();
        }

        /// <summary>
        /// For a blank username this returns an empty string, so the placeholder vanishes for
        /// anonymous feeds; a null password becomes ''.
        /// </summary>
        private string LoginTemplate(string feedPath, string username, string password)
        {
            if (!string.IsNullOrWhiteSpace(username))
            {
                return $"docker login --username {QuoteForBash(username)} --password {QuoteForBash(password)} {feedPath}";
            }

            return string.Empty;
        }

        /// <summary>
        /// Single quotes stop bash from expanding anything inside; each embedded quote closes the
        /// string, adds an escaped quote and reopens it, so it's becomes 'it'\''s'.
        /// </summary>
        static string QuoteForBash(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// The network is named network_ plus six random lowercase characters, so each call yields
        /// a new name; raw extra arguments follow the driver, label, subnet, IP range and gateway
        /// flags.
        /// </summary>
        public string Network(string template, TargetManifest targetManifest)
        {
            var variables = targetManifest.GetVariables();
            var networkName = $"network_{RandomStringGenerator.Generate(6).ToLowerInvariant()}";

            var metadata = GetLabelArgs(variables);
            var driver = GetNetworkDriver(variables);

            var subnet = GetCommaSeperatedOptions(variables, SpecialVariables.Action.Docker.NetworkSubnet, "--subnet");
            var iprange = GetCommaSeperatedOptions(variables, SpecialVariables.Action.Docker.NetworkIPRange, "--ip-range");
            var gateway = GetCommaSeperatedOptions(variables, SpecialVariables.Action.Docker.NetworkGateway, "--gateway");
            var options = variables.Get(SpecialVariables.Action.Docker.Args);

            return template.Replace("{{RunCommand}}", "create")
                .Replace("{{Options}}", $"{driver} {metadata} {subnet} {iprange} {gateway} {options}")
                .Replace("{{NetworkName}}", networkName)
                .ToString();
        }

        /// <summary>
        /// Removal steps are inserted as they stand, --time is added only when a stop timeout is
        /// set, and label filters pick which containers the template acts on.
        /// </summary>
        public string Stop(string template, TargetManifest targetManifest)
        {
            var variables = targetManifest.GetVariables();

            return template.Replace("{{RemoveActions}}", variables.Get(SpecialVariables.Action.Docker.RemoveSteps))
                .Replace("{{TimeoutArgs}}", GetTimeoutArgs(variables))
                .Replace("{{RemovalFilter}}", GetFilterArgs(variables))
                .ToString();
        }

        /// <summary>
        /// The DontRun flag swaps a detached run for a plain create, which makes the container
        /// without starting it; the image placeholder gets the staged package's path on the remote
        /// machine.
        /// </summary>
        public string Run(string template, StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            var variables = targetManifest.GetVariables();

            var restartPolicyArg = GetRestartPolicyArg(variables);
            var labelArgs = GetLabelArgs(variables);
            var networkArgs = GetNetworkArgs(variables);
            var addedHosts = GetAddedHostsArgs(variables);
            var volumeArgs = GetVolumeArgs(variables);
            var portArgs = GetPortArgs(variables);
            var environmentVariablesArgs = GetEnvironmentVariableArgs(variables);
            var args = variables.Get(SpecialVariables.Action.Docker.Args);
            var command = variables.GetFlag(SpecialVariables.Action.Docker.DontRun)
                ? "create"
                : "run -d";

            return template.Replace("{{RunCommand}}", command)
                .Replace("{{Options}}", $"{restartPolicyArg} {labelArgs} {networkArgs} {addedHosts} {volumeArgs} {portArgs} {environmentVariablesArgs} {args}")
                .Replace("{{Image}}", stagedPackage.FullPathOnRemoteMachine)
                .Replace("{{Command}}", variables.Get(SpecialVariables.Action.Docker.Command))
                .ToString();
        }

        static string GetCommaSeperatedOptions(VariableDictionary variables, string variableName, string argumentPrefix, bool useQuotes = false)
        {
            var commaSeperatedString = variables.Get(variableName);
            var quote = useQuotes ? "\"" : "";
            if (string.IsNullOrEmpty(commaSeperatedString)) return "";
            
            return string.Join(" ", 
                commaSeperatedString.Split(',')
                    .Select(h => $"{argumentPrefix}={quote}{h.Trim()}{quote}"));
        }

        /// <summary>
        /// A type of "other", in any case, takes the driver name from the custom-driver variable;
        /// the output starts with a space, e.g. " --driver=\"overlay\"".
        /// </summary>
        static string GetNetworkDriver(VariableDictionary variables)
        {
            var networkType = variables.Get(SpecialVariables.Action.Docker.NetworkType);
            if (string.IsNullOrEmpty(networkType)) return "";

            if (networkType.Equals("other", StringComparison.OrdinalIgnoreCase))
            {
                networkType = variables.Get(SpecialVariables.Action.Docker.NetworkCustomDriver);
            }
                        
            return $" --driver=\"{networkType}\"";
        }

        string GetTimeoutArgs(VariableDictionary variables)
        {
            var stopTimeout = variables.GetInt32(SpecialVariables.Action.Docker.StopTimeout);
            if (!stopTimeout.HasValue) return "";
            return $"--time {stopTimeout}";
        }

        static string GetVolumeArgs(VariableDictionary variables)
        {
            var volumeDriver = variables.Get(SpecialVariables.Action.Docker.VolumeDriver);            
            var driverArgs = string.IsNullOrEmpty(volumeDriver) ? "" : $"--volume-driver=\"{volumeDriver}\" ";

            var bindings = variables.Get(SpecialVariables.Action.Docker.VolumeBindings);
            if (!string.IsNullOrEmpty(bindings))
            {
                var volumeBindings = JsonConvert.DeserializeObject<IDictionary<string, VolumeBinding>>(bindings);
                driverArgs += string.Join(" ", volumeBindings.Select(b => $"--volume \"{b.Value.CommandLineFormat(b.Key)}\""));
            }

            return driverArgs + " " +
                GetCommaSeperatedOptions(variables, SpecialVariables.Action.Docker.VolumesFrom, "--volumes-from", true);
        }

        static string GetAddedHostsArgs(VariableDictionary variables)
        {
            var addedHostsString = variables.Get(SpecialVariables.Action.Docker.AddedHost);
            if (string.IsNullOrEmpty(addedHostsString)) return "";
            
            var addedHosts = JsonConvert.DeserializeObject<Dictionary<string, string>>(addedHostsString);
            return string.Join(" ", addedHosts.Select(p => $"--add-host={p.Key}:{p.Value}"));
        }

        /// <summary>
        /// "container" matches in any case, but the none/bridge/host check is case-sensitive, so
        /// "Host" falls through to the user-network branch with its optional alias.
        /// </summary>
        static string GetNetworkArgs(VariableDictionary variables)
        {
            var networkType = variables.Get(SpecialVariables.Action.Docker.NetworkType);
            if (string.IsNullOrEmpty(networkType)) return "";

            if (networkType.Equals("container", StringComparison.OrdinalIgnoreCase))
            {
                var otherContainer = variables.Get(SpecialVariables.Action.Docker.NetworkContainer);
                return $" --network=\"container:{otherContainer}\"";
            }

            if (new[] {"none", "bridge", "host"}.Contains(networkType))
            {
                return $" --network={networkType}";
            }

            //other
            var networkAlias = variables.Get(SpecialVariables.Action.Docker.NetworkAlias);
            var aliasSection = "";
            if (!string.IsNullOrEmpty(networkAlias))
            {
                aliasSection = $"--network-alias=\"{networkAlias}\"";
            }

            var networkName = variables.Get(SpecialVariables.Action.Docker.NetworkName);
            return aliasSection + $" --network=\"{networkName}\"";
        }

        /// <summary>
        /// Only on-failure with a max retry count gains a suffix, so on-failure and 5 give "
        /// --restart on-failure:5"; an unset policy writes nothing, even when a max is set.
        /// </summary>
        static string GetRestartPolicyArg(VariableDictionary variables)
        {
            var maxRetries = variables.GetInt32(SpecialVariables.Action.Docker.RestartPolicyMax);
            var restartPolicy = variables.Get(SpecialVariables.Action.Docker.RestartPolicy, string.Empty);
            if (restartPolicy == string.Empty) return string.Empty;
            var restartPolicyArg = $" --restart {restartPolicy}";

            if (restartPolicy == "on-failure" && maxRetries.HasValue)
            {
                return $"{restartPolicyArg}:{maxRetries.Value}";
            }

            return restartPolicyArg;
        }

        /// <summary>
        /// Mappings are a JSON object keyed by container port with the host side as value;
        /// --publish-all is added on top of any explicit mappings.
        /// </summary>
        static string GetPortArgs(VariableDictionary variables)
        {
            var result = "";
            var portMappingString = variables.Get(SpecialVariables.Action.Docker.PortMapping);
            if (!string.IsNullOrEmpty(portMappingString))
            {
                var portMappings = JsonConvert.DeserializeObject<Dictionary<string, string>>(portMappingString);
                result = string.Join(" ", portMappings.Select(p => $"--publish {FormatPortMapping(p.Value, p.Key)}"));
            }

            if (variables.GetFlag(SpecialVariables.Action.Docker.PortAutoMap))
            {
                result += " --publish-all";
            }
            return result;
        }

        static string FormatPortMapping(string host, string container)
        {
            if (string.IsNullOrEmpty(host)) return container;

            int count;
            if (int.TryParse(host, out count))
            {
                return $"{host}:{container}";
            }

            if (!host.Contains(":"))
            {
                return $"{host}::{container}";
            }

            return $"{host}:{container}";
        }


        /// <summary>
        /// Variable names serve as label keys, and labels whose values come back null are left out
        /// rather than written empty.
        /// </summary>
        string GetLabelArgs(VariableDictionary variables)
        {
            var metadata = new Dictionary<string, string>
            {
                {SpecialVariables.Release.Number, variables.Get(SpecialVariables.Release.Number)},
                {SpecialVariables.Project.Id, variables.Get(SpecialVariables.Project.Id)},
                {SpecialVariables.Environment.Id, variables.Get(SpecialVariables.Environment.Id)},
                {SpecialVariables.Deployment.Id, variables.Get(SpecialVariables.Deployment.Id)},
                {SpecialVariables.Deployment.Tenant.Id, variables.Get(SpecialVariables.Deployment.Tenant.Id)},
                {SpecialVariables.Action.Id, variables.Get(SpecialVariables.Action.Id)}
            }.Where(label => label.Value != null);

            return metadata.Aggregate("", (current, label) => current + $" --label {label.Key}=\"{label.Value}\"");
        }

        /// <summary>
        /// RemoveAll matches any container that carries the project label. Otherwise custom tags,
        /// the project id and the optional environment, release and tenant ids are combined. Null
        /// values are dropped, and empty ones filter on the label's presence alone. Dictionary.Add
        /// throws if a custom tag already uses one of these keys.
        /// </summary>
        string GetFilterArgs(VariableDictionary variables)
        {
            var labels = new Dictionary<string, string>();
            if (variables.GetFlag(SpecialVariables.Action.Docker.RemoveAll))
            {
                return $"--filter \"label={SpecialVariables.Project.Id}\"";
            }

            var customTags = variables.Get(SpecialVariables.Action.Docker.RemoveCustomTags);
            if (!string.IsNullOrEmpty(customTags))
            {
                labels.AddRange(JsonConvert.DeserializeObject<Dictionary<string, string>>(customTags));
            }
            labels.Add(SpecialVariables.Project.Id, variables.Get(SpecialVariables.Project.Id));

            if (variables.GetFlag(SpecialVariables.Action.Docker.RemoveByEnvironment))
            {
                labels.Add(SpecialVariables.Environment.Id, variables.Get(SpecialVariables.Environment.Id));
            }

            if (variables.GetFlag(SpecialVariables.Action.Docker.RemoveByRelease))
            {
                labels.Add(SpecialVariables.Release.Number, variables.Get(SpecialVariables.Release.Number));
            }

            if (variables.GetFlag(SpecialVariables.Action.Docker.RemoveByTenant))
            {
                labels.Add(SpecialVariables.Deployment.Tenant.Id, variables.Get(SpecialVariables.Deployment.Tenant.Id));
            }

            return labels.Where(label => label.Value != null)
                .Aggregate("", (current, label) => current + (string.IsNullOrEmpty(label.Value) ? $" --filter \"label={label.Key}\"" : $" --filter \"label={label.Key}={label.Value}\""));
        }

        string GetEnvironmentVariableArgs(VariableDictionary variables)
        {
            var env = variables.Get(SpecialVariables.Action.Docker.EnvVariable);
            if (string.IsNullOrEmpty(env)) return "";
            
            var envVariables = JsonConvert.DeserializeObject<Dictionary<string, string>>(env);
            return string.Join(" ", envVariables.Select(p => $"--env \"{p.Key}={p.Value}\""));            
        }

        /// <summary>
        /// Shape of one JSON volume binding, keyed by container path; the flags are strings and
        /// take effect only when "true" in any case, with "nocopy" also accepted for NoCopy.
        /// </summary>
        private class VolumeBinding
        {
            [JsonProperty("host")]
            private string Host { get; set; }

            [JsonProperty("readOnly")]
            private string ReadOnly { get; set; }

            [JsonProperty("noCopy")]
            private string NoCopy { get; set; }

            /// <summary>
            /// Host /srv, container /data and readOnly "true" give /srv:/data:ro, with :nocopy
            /// added last when set; with no host, the container path alone is the base.
            /// </summary>
            public string CommandLineFormat(string container)
            {
                if (!string.IsNullOrEmpty(Host))
                {
                    container = $"{Host}:{container}";
                }

                if (!string.IsNullOrEmpty(ReadOnly) && ReadOnly.Equals("true", StringComparison.InvariantCultureIgnoreCase))
                {
                    container = $"{container}:ro";
                }

                if (string.IsNullOrEmpty(NoCopy))
                {
                    return container;
                }

                if (NoCopy.Equals("true", StringComparison.InvariantCultureIgnoreCase) ||
                    NoCopy.Equals("nocopy", StringComparison.InvariantCultureIgnoreCase))
                {
                    container = $"{container}:nocopy";
                }

                return container;
            }
        }
    }
}
