/*
 * Builds the tool command that runs an Argo CD step. CreateArgoCommandBuilder starts a standard
 * tool command, records whether changes for the current environment go through pull requests, and
 * warns about applications it can't deploy. It then strips stale applications from the custom
 * properties and serialises what remains. The JSON is encrypted with a freshly generated password
 * and attached as a data file, with the file name and password passed as arguments. The order
 * matters: filtering changes the properties that serialisation reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Features.Kubernetes.ArgoCD.Execution;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Shared.Security;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD
{
    public class ArgoCDActionCommandBuilderFactory
    {
        public const string CustomPropertiesFilename = "custom.properties";

        public ICalamariCommandBuilder CreateArgoCommandBuilder(
            string toolCommand,
            IActionHandlerContext context,
            ITaskLog taskLog)
        {
            var commandBuilder = context.CalamariCommand(
                CalamariFlavours.CalamariStandard, toolCommand);

            var createPullRequest = ArgoCDActionHandlerHelper.ShouldCreatePullRequestForCurrentEnvironment(context);
            taskLog.Verbose(createPullRequest
                ? "Creating pull requests for changes in this environment"
                : "Committing directly to branch for changes in this environment");
            
            
            // The flag is passed as an invariant-culture string, so it reads "True" or "False"
            // whatever the server culture.
            commandBuilder.WithVariable(SpecialVariables.Action.ArgoCD.PullRequest.Create,
                createPullRequest.ToString(CultureInfo.InvariantCulture), false);

            // A null value reaches the ArgumentNullException; properties of some other type fail
            // at the cast itself.
            var customProperties = (ArgoCDActionCustomProperties)context.CustomProperties ??
                                   throw new ArgumentNullException(nameof(context.CustomProperties));

            if (customProperties.UndeployableApplications.Any())
            {
                taskLog.Warn("Unable to deploy the following applications as their gateway isn't configured for the target environment:");
                foreach (var (application, undeployableApplication) in customProperties.UndeployableApplications)
                {
                    taskLog.Warn($"- '{application.Name}' via gateway '{undeployableApplication.Name}'");
                }
            }

            // Must run before serialisation: it replaces customProperties.Applications with the
            // non-stale subset, so stale applications never reach the encrypted file.
            FilterAndLogStaleApplications(customProperties, taskLog);

            var (applicationBytes, password) = EncryptApplicationJson(SerialiseArgoApps(customProperties, taskLog));

            // The generated password is registered as sensitive with the task log before it is
            // added as a command argument.
            taskLog.WithSensitiveValue(password);
            
            commandBuilder
                .WithDataFile(applicationBytes, CustomPropertiesFilename)
                .WithArgument("customPropertiesFile", CustomPropertiesFilename)
                .WithArgument("customPropertiesPassword", password);

            return commandBuilder;
        }
        
        /// <summary>
        /// Splits applications by IsStale and keeps their order within each group. For example, [A,
        /// B(stale), C] leaves Applications as [A, C] and logs a warning that lists B. With no
        /// stale applications nothing is logged, though the array is still replaced.
        /// </summary>
        static void FilterAndLogStaleApplications(ArgoCDActionCustomProperties customProperties, ITaskLog taskLog)
        {
            var staleApplications = new List<ArgoCDApplication>();
            var updatableApplications = new List<ArgoCDApplication>();
            foreach (var app in customProperties.Applications)
            {
                if (app.IsStale)
                {
                    staleApplications.Add(app);
                }
                else
                {
                    updatableApplications.Add(app);
                }
            }

            customProperties.Applications = updatableApplications.ToArray();
            if (staleApplications.Count > 0)
            {
                taskLog.Warn("These applications couldn't be updated because their details are out of date:");
                foreach (var app in staleApplications)
                {
                    taskLog.Warn("- " + app.Name);
                }
            }
        }

        string SerialiseArgoApps(ArgoCDActionCustomProperties customProperties, ITaskLog taskLog)
        {
            // Every git credential password is registered as sensitive before the DTO that carries
            // them is serialised.
            taskLog.WithSensitiveValues(customProperties.GitCredentials.Select(v => v.Password.Value).ToArray());
            return JsonConvert.SerializeObject(ArgoCDCustomPropertiesMapper.MapToDto(customProperties));
        }

        static (byte[] applicationJsonBytes, string password) EncryptApplicationJson(string dtoJson)
        {
            // The password is the Base64 form of a new GUID's 16 bytes, a 24-character string that
            // differs on each call; the same string is returned so it can be passed to the command
            // alongside the encrypted bytes.
            var password = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            var applicationBytes = new AesEncryption(password).Encrypt(dtoJson);
            return (applicationBytes, password);
        }
    }
}
