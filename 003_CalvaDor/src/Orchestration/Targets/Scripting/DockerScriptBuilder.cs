/*
 * Fills script templates with docker command-line text for pulling an image, creating a network,
 * running or creating a container, and stopping and removing containers. Each public method copies
 * the template into a StringBuilder and replaces fixed {{...}} tokens with strings that private
 * helpers build from the action and target variables. Helpers return either an empty string or one
 * or more flags, often with a leading space, and callers join them with single spaces, so unused
 * options only leave extra blanks between flags. Run and Network attach labels from GetLabelArgs,
 * and Stop's removal filters use the same label names, so Stop can find the containers that were
 * created that way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Octopus.Core.Model.Docker;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public class DockerScriptBuilder
    {
        /// <summary>
        /// Returns the pull template with package and feed values filled in. The registry address
        /// is the feed's RegistryPath, or, when that is empty, an address taken from FeedUri.
        /// </summary>
        public string Pull(string template, string packageId, string packageVersion, DockerFeed feed)
        {
            var feedUri = feed.RegistryPath;
            if (string.IsNullOrEmpty(feed.RegistryPath))
            {
                // Only the host and port of FeedUri are kept, so any scheme or path in the feed
                // URI is dropped from the registry address.
                var builtinFeedUri = new Uri(feed.FeedUri);
                feedUri = builtinFeedUri.Host;
                // Uri.Port gives the scheme's default when no port is written, so an https feed
                // yields just the host, an http feed yields host:80, and a feed on port 5000
                // yields host:5000.
                if (builtinFeedUri.Port != 443)
                    feedUri = $"{feedUri}:{builtinFeedUri.Port}";
            }

            // A null password becomes an empty string. Any other null replacement, such as a
            // missing username, simply removes its placeholder.
            return new StringBuilder(template)
                .Replace("{{PackageId}}", packageId)
                .Replace("{{PackageVersion}}", packageVersion)
                .Replace("{{FeedId}}", feed.Id)
                .Replace("{{FeedUri}}", feedUri)
                .Replace("{{DockerUsername}}", feed.Username)
                .Replace("{{DockerPassword}}", feed.Password?.Value ?? string.Empty)
                .ToString();
        }

        public string Network(string template, IActionAndTargetScopedVariables variables)
        {
            // Docker will not allow for network names to have spaces. For this reason, the name is generated.
            // while to quotes were needed to render the `docker network create` command correctly, it could not
            // be set on the variable as those quotes got flowed to `docker network connect/disconnect` commands, which
            // broke the termination scripts. So now, the quotes will be added dynamically, if the generated network name
            // contains any spaces.
            var networkName = GetNetworkName(variables);
            // The network name is placed in {{NetworkName}}, outside {{Options}}, so its added
            // quotes appear only in the create command built here.
            var labelArgs = GetLabelArgs(variables);
            var networkDriver = GetNetworkDriver(variables);
            var subnetArg = GetCommaSeperatedOptions(variables, SpecialVariables.Action.Docker.NetworkSubnet, "--subnet");
            var ipRangeArg = GetCommaSeperatedOptions(variables, SpecialVariables.Action.Docker.NetworkIPRange, "--ip-range");
            var gatewayArg = GetCommaSeperatedOptions(variables, SpecialVariables.Action.Docker.NetworkGateway, "--gateway");
            // Extra user arguments are appended verbatim after every generated flag.
            var args =  variables.Get(SpecialVariables.Action.Docker.Args);

            // Options follow a fixed order: driver, labels, subnet, ip-range, gateway, then the
            // raw arguments. Empty parts leave only spacing.
            return new StringBuilder(template)
                .Replace("{{RunCommand}}", "create")
                .Replace("{{Options}}",
                    $"{networkDriver} {labelArgs} {subnetArg} {ipRangeArg} {gatewayArg} {args}")
                .Replace("{{NetworkName}}", networkName)
                .ToString();
        }


        /// <summary>
        /// Returns the stop template with the removal switch, the removal steps, an optional stop
        /// timeout and the label filters that select which containers are affected.
        /// </summary>
        public string Stop(string template, IActionAndTargetScopedVariables variables)
        {
            // GetFlag yields a bool and ToString writes it capitalised, so the template receives
            // True or False.
            return new StringBuilder(template)
                .Replace("{{Remove}}",
                    variables.GetFlag(SpecialVariables.Action.Docker.Remove).ToString()
                )
                .Replace("{{RemoveActions}}", variables.Get(SpecialVariables.Action.Docker.RemoveSteps))
                .Replace("{{TimeoutArgs}}", GetTimeoutArgs(variables))
                .Replace("{{RemovalFilter}}", GetFilterArgs(variables))
                .ToString();
        }

        string GetTimeoutArgs(IActionAndTargetScopedVariables variables)
        {
            // A null result means no timeout was set. In that case no flag is emitted; a value of
            // 10 produces --time 10.
            var timeout = variables.GetInt32(SpecialVariables.Action.Docker.StopTimeout);

            if (timeout == null)
                return "";

            return $"--time {timeout}";
        }

        /// <summary>
        /// Builds the run template from the package image, the optional command and every container
        /// option gathered by the helpers below.
        /// </summary>
        public string Run(string template, IActionAndTargetScopedVariables variables)
        {
            var image = variables.Get(KnownVariables.Action.Packages.ImageForPackage());
            var restartPolicy = GetRestartPolicyArg(variables);
            var labelArgs = GetLabelArgs(variables);
            var portArgs = GetPortArgs(variables);
            var networkArgs = GetNetworkArgs(variables);
            var addedHost = GetAddedHostsArgs(variables);
            var volumeArgs = GetVolumeArgs(variables);
            var envArgs = GetEnvironmentVariableArgs(variables);
            var args = variables.Get(SpecialVariables.Action.Docker.Args);
            var dontRun = variables.GetFlag(SpecialVariables.Action.Docker.DontRun);
            // With DontRun set, the container is only created. Otherwise it is started detached
            // with run -d.
            var runCommand = dontRun ? "create" : "run -d";

            // Options follow a fixed order: restart policy, labels, network, added hosts, volumes,
            // ports, environment, then the raw arguments.
            return new StringBuilder(template)
                .Replace("{{RunCommand}}", runCommand)
                .Replace("{{Options}}",
                    $"{restartPolicy} {labelArgs} {networkArgs} {addedHost} {volumeArgs} {portArgs} {envArgs} {args}")
                .Replace("{{Image}}", image)
                .Replace("{{Command}}",
                    variables.Get(SpecialVariables.Action.Docker.Command)
                )
                .ToString();
        }
        
        /// <summary>
        /// Many of the docker/docker-compose flags are configured within Octopus as a list delimited by commas.
        /// This method cycles through each entry and sets the argument (prefixed by the <paramref name="argumentPrefix"/>) 
        /// using <paramref name="useQuotes"/> to quote the entry if required.
        /// </summary>
        /// <returns>A space delimited string of the command line flags</returns>
        private static string GetCommaSeperatedOptions(IActionAndTargetScopedVariables variables, string variableName, string argumentPrefix, bool useQuotes = false)
        {
            var commaSeperatedList = variables.Get(variableName);
            var quote = useQuotes ? "\"" : "";

            // An unset or empty variable contributes nothing, so callers can always splice the
            // result into a command.
            if (string.IsNullOrEmpty(commaSeperatedList))
                return "";

            return string.Join(" ", commaSeperatedList
                .Split(',')
                .Select(h => $"{argumentPrefix}={quote}{h.Trim()}{quote}"));
        }
        /// <summary>
        /// Gets the network driver
        /// </summary>
        private static string GetNetworkDriver(IActionAndTargetScopedVariables variables)
        {
            var networkType = variables.Get(SpecialVariables.Action.Docker.NetworkType);

            if (string.IsNullOrEmpty(networkType))
                return "";

            // The value "other", in any letter case, means the driver name is read from the
            // custom-driver variable instead.
            if (networkType.Equals("other", StringComparison.OrdinalIgnoreCase))
                networkType = variables.Get(SpecialVariables.Action.Docker.NetworkCustomDriver);

            // The result starts with a space and wraps the driver name in quotes, for example
            // --driver="overlay".
            return " --driver=\"" + networkType + "\"";
        }

        private static string GetNetworkName(IActionAndTargetScopedVariables variables)
        {
            var networkName = variables.Get(SpecialVariables.Action.Docker.NetworkName);

            // When no name is configured, a name is generated from "network_" plus six random
            // characters, lowercased, so two builds of the same action get different networks.
            if (string.IsNullOrEmpty(networkName))
                return "network_" + RandomStringGenerator.Generate(6).ToLowerInvariant();

            // It contains spaces, so surround it with quotes
            if(networkName.Trim().Any(char.IsWhiteSpace))
                return "\"" + networkName + "\"";
            
            // This line is reached only when the trimmed name has no inner whitespace. The name is
            // returned untrimmed, so surrounding spaces are kept.
            return networkName;
        }

        static string GetVolumeArgs(IActionAndTargetScopedVariables variables)
        {
            var volumeDriver = variables.Get(SpecialVariables.Action.Docker.VolumeDriver);
            var volumesAsJson = variables.Get(SpecialVariables.Action.Docker.VolumeBindings);

            // The driver flag carries a trailing space so that volume flags can follow it
            // directly.
            var volumeDriverArg = string.IsNullOrEmpty(volumeDriver) ? "" : "--volume-driver=\"" + volumeDriver + "\" ";

            if (!string.IsNullOrEmpty(volumesAsJson))
            {
                // The JSON maps container paths to binding details. For example,
                // {"/data":{"host":"/srv","readOnly":"true"}} becomes --volume "/srv:/data:ro".
                var volumes = JsonConvert.DeserializeObject<IDictionary<string, VolumeBinding>>(volumesAsJson);
                volumeDriverArg += string.Join(" ",
                    volumes.Select(
                        b => "--volume \"" + b.Value.CommandLineFormat(b.Key) + "\"")
                );
            }

            // A space is always inserted before the volumes-from flags, whose names are quoted
            // because useQuotes is true.
            return volumeDriverArg + " " +
                   GetCommaSeperatedOptions(variables, SpecialVariables.Action.Docker.VolumesFrom, "--volumes-from",
                       true);
        }

        private static string GetAddedHostsArgs(IActionAndTargetScopedVariables variables)
        {
            var addedHosts = variables.Get(SpecialVariables.Action.Docker.AddedHost);
            if (string.IsNullOrEmpty(addedHosts))
                return "";

            var pairs = JsonConvert.DeserializeObject<Dictionary<string, string>>(addedHosts);
            return pairs.Where(p => p.Key != "" && p.Value != "")
                    .Select(p => $"--add-host={p.Value}:{p.Key}")
                    .StringJoin(" ");
        }

        static string GetNetworkArgs(IActionAndTargetScopedVariables variables)
        {
            var networkType = variables.Get(SpecialVariables.Action.Docker.NetworkType);

            if (string.IsNullOrEmpty(networkType))
                return "";

            // "container" is matched in any letter case and joins the network of the named
            // container, as --network="container:name".
            if (networkType.Equals("container", StringComparison.OrdinalIgnoreCase))
            {
                var networkContainer = variables.Get(SpecialVariables.Action.Docker.NetworkContainer);
                return " --network=\"container:" + networkContainer + "\"";
            }

            // This match is case-sensitive, so a value such as "Host" is not treated as a built-in
            // network and falls through to the named-network branch below.
            if (new[] {"none", "bridge", "host"}.Contains(networkType))
            {
                return " --network=" + networkType;
            }

            // Any other network type is treated as a user-defined network. Such a network takes
            // its name from the network-name variable and may also carry an alias.
            var networkAlias = variables.Get(SpecialVariables.Action.Docker.NetworkAlias);
            var aliasArg = "";
            if (!string.IsNullOrEmpty(networkAlias))
            {
                aliasArg = "--network-alias=\"" + networkAlias + "\"";
            }

            var networkName = variables.Get(SpecialVariables.Action.Docker.NetworkName);
            return aliasArg + " --network=\"" + networkName + "\"";
        }

        private static string GetRestartPolicyArg(IActionAndTargetScopedVariables variables)
        {
            // The maximum retry count is read even when no policy is set. It is used only with
            // on-failure.
            var restartMax = variables.GetInt32(SpecialVariables.Action.Docker.RestartPolicyMax);
            var restartPolicy = variables.Get(SpecialVariables.Action.Docker.RestartPolicy, string.Empty);

            if (restartPolicy == string.Empty)
                return string.Empty;

            var restartPolicyArg = " --restart " + restartPolicy;

            // For example, on-failure with a maximum of 5 gives --restart on-failure:5, while
            // always ignores the maximum and gives --restart always.
            if (restartPolicy == "on-failure" && restartMax.HasValue)
                return $"{restartPolicyArg}:{restartMax.Value}";

            return restartPolicyArg;
        }

        private static string GetPortArgs(IActionAndTargetScopedVariables variables)
        {
            var portArgs = "";
            var mappingsAsJson = variables.Get(SpecialVariables.Action.Docker.PortMapping);
            if (!string.IsNullOrEmpty(mappingsAsJson))
            {
                // Keys are container ports and values are host bindings, which FormatPortMapping
                // combines into one --publish flag for each entry.
                var portMappings = JsonConvert.DeserializeObject<Dictionary<string, string>>(mappingsAsJson);
                portArgs = string.Join(" ",
                    portMappings.Select(p => "--publish " + FormatPortMapping(p.Value, p.Key)));
            }

            if (variables.GetFlag(SpecialVariables.Action.Docker.PortAutoMap))
            {
                // Auto-mapping adds --publish-all on top of any explicit mappings rather than
                // replacing them.
                portArgs += " --publish-all";
            }

            return portArgs;
        }

        private static string FormatPortMapping(string host, string container)
        {
            if (string.IsNullOrEmpty(host))
            {
                return container;
            }

            if (int.TryParse(host, out _))
            {
                return host + ":" + container;
            }

            if (!host.Contains(":"))
            {
                return host + "::" + container;
            }

            return host + ":" + container;
        }

        private string GetLabelArgs(IActionAndTargetScopedVariables variables)
        {
            // Label names are the variable names themselves. GetFilterArgs filters on the same
            // names, which ties Stop to containers labelled here.
            var octopusLabels = new Dictionary<string, string?>
            {
                {SpecialVariables.Release.Number, variables.Get(SpecialVariables.Release.Number)},
                {SpecialVariables.Project.Id, variables.Get(SpecialVariables.Project.Id)},
                {SpecialVariables.Environment.Id, variables.Get(SpecialVariables.Environment.Id)},
                {SpecialVariables.Deployment.Id, variables.Get(SpecialVariables.Deployment.Id)},
                {SpecialVariables.Deployment.Tenant.Id, variables.Get(SpecialVariables.Deployment.Tenant.Id)},
                {SpecialVariables.Action.Id, variables.Get(SpecialVariables.Action.Id)}
            }.Where(label => label.Value != null);

            // Each label that has a value becomes --label name="value", with a leading space.
            // Labels whose variables are null are left out.
            return octopusLabels.Aggregate("", (current, label) => current + $" --label {label.Key}=\"{label.Value}\"");
        }

        private string GetFilterArgs(IActionAndTargetScopedVariables variables)
        {
            var filtersDictionary = new Dictionary<string, string?>();

            // Remove-all matches on label presence only, so every container carrying the project
            // label is selected, whatever its value.
            if (variables.GetFlag(SpecialVariables.Action.Docker.RemoveAll))
                return "--filter \"label=" + SpecialVariables.Project.Id + "\"";

            var customFilterTags = variables.Get(SpecialVariables.Action.Docker.RemoveCustomTags);
            if (!string.IsNullOrEmpty(customFilterTags))
            {
                // Custom tags are added first. If they already contain the project, environment,
                // release or tenant label name, the later Add calls throw ArgumentException on the
                // duplicate key.
                filtersDictionary.AddRange(JsonConvert.DeserializeObject<Dictionary<string, string>>(customFilterTags)!);
            }

            // The project label is always included when remove-all is off, which narrows removal
            // to this project.
            filtersDictionary.Add(SpecialVariables.Project.Id, variables.Get(SpecialVariables.Project.Id));

            if (variables.GetFlag(SpecialVariables.Action.Docker.RemoveByEnvironment))
            {
                filtersDictionary.Add(SpecialVariables.Environment.Id, variables.Get(SpecialVariables.Environment.Id));
            }

            if (variables.GetFlag(SpecialVariables.Action.Docker.RemoveByRelease))
            {
                filtersDictionary.Add(SpecialVariables.Release.Number, variables.Get(SpecialVariables.Release.Number));
            }

            if (variables.GetFlag(SpecialVariables.Action.Docker.RemoveByTenant))
            {
                filtersDictionary.Add(SpecialVariables.Deployment.Tenant.Id, variables.Get(SpecialVariables.Deployment.Tenant.Id));
            }

            // Null values are dropped. An empty value filters on label presence (label=name), and
            // any other value filters on an exact match (label=name=value).
            return filtersDictionary.Where(label => label.Value != null).Aggregate("", (current, label) => current +
                                                                                                          (string.IsNullOrEmpty(label.Value)
                                                                                                              ? " --filter \"label=" + label.Key + "\""
                                                                                                              : $" --filter \"label={label.Key}={label.Value}\""));
        }

        private string GetEnvironmentVariableArgs(IActionAndTargetScopedVariables variables)
        {
            var envArgs = variables.Get(SpecialVariables.Action.Docker.EnvVariable);
            if (string.IsNullOrEmpty(envArgs))
            {
                return "";
            }

            // Each pair becomes --env "KEY=value", with the whole pair quoted so that values
            // containing spaces stay one argument.
            var pairs = JsonConvert.DeserializeObject<Dictionary<string, string>>(envArgs);
            return string.Join(" ",
                pairs.Select(p => $"--env \"{p.Key}={p.Value}\""));
        }

        /// <summary>
        /// Holds one volume entry deserialized from the bindings JSON. The JsonProperty attributes
        /// let Newtonsoft fill these private properties.
        /// </summary>
        class VolumeBinding
        {
            [JsonProperty("host")]
            string Host { get; set; }

            [JsonProperty("readOnly")]
            string ReadOnly { get; set; }

            [JsonProperty("noCopy")]
            string NoCopy { get; set; }

            /// <summary>
            /// Builds host:container with optional suffixes. For example, host /srv, container
            /// /data, readOnly "true" and noCopy "nocopy" give /srv:/data:ro:nocopy.
            /// </summary>
            public string CommandLineFormat(string container)
            {
                if (!string.IsNullOrEmpty(Host))
                {
                    container = Host + ":" + container;
                }

                // ReadOnly is a string, so only the text "true", in any letter case, adds the
                // read-only suffix.
                if (!string.IsNullOrEmpty(ReadOnly) && ReadOnly.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    container += ":ro";
                }

                if (!string.IsNullOrEmpty(NoCopy))
                {
                    // NoCopy accepts either "true" or "nocopy", in any letter case. Any other text
                    // is ignored.
                    if (NoCopy.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                        NoCopy.Equals("nocopy", StringComparison.OrdinalIgnoreCase))
                    {
                        container += ":nocopy";
                    }
                }

                return container;
            }
        }
    }
}
