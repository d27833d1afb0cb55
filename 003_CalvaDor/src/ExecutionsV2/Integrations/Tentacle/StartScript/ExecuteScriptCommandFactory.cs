/*
 * Turns start-script side effects into Tentacle ExecuteScriptCommand values. Every overload splits
 * the side effect's ScriptExecutionId into a task id and a script ticket, configures a builder,
 * sets the scripts and builds. The generic and package-installation overloads get their builder
 * from ExecuteScriptCommandBuilderFactory. The two Kubernetes overloads configure an
 * ExecuteKubernetesScriptCommandBuilder directly. The package overloads take a stream and a
 * progress reporter that the caller owns and must keep alive until the command has been sent.
 */
using Octopus.Core.ExecutionsV2;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using System.IO;
using Octopus.Core.Packages.PackageConversion.Streams;
using System.Linq;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript
{
    public static class ExecuteScriptCommandFactory
    {
        /// <summary>
        /// Accepts any side effect that implements both interfaces. Both interfaces expose
        /// ScriptExecutionId, so the explicit cast picks the IHaveStartExecuteScriptCommandData
        /// member; reading it straight off TSideEffect would be ambiguous.
        /// </summary>
        public static ExecuteScriptCommand Create<TSideEffect>(TSideEffect sideEffect)
            where TSideEffect : IStartScriptOnTentacleSideEffect, IHaveStartExecuteScriptCommandData
        {
            var (taskId, scriptTicket) = ((IHaveStartExecuteScriptCommandData)sideEffect).ScriptExecutionId.GetTaskIdAndScriptTicketFromScriptExecutionId();
            // The whole side effect goes to the builder factory, which reads its own settings from
            // it; only the ticket and task id are passed separately.
            var builder = ExecuteScriptCommandBuilderFactory.CreateExecuteScriptCommandBuilder(sideEffect, scriptTicket, taskId);
            builder.SetScript(sideEffect.Scripts);

            return builder.Build();
        }

        /// <summary>
        /// The package stream is handed to the builder and is not disposed here; the caller
        /// disposes it after the command has been started.
        /// </summary>
        public static ExecuteScriptCommand Create(StartPackageInstallationScriptSideEffect sideEffect, Stream packageStream, IProgressReporter progressReporter)
        {
            var (taskId, scriptTicket) = sideEffect.ScriptExecutionId.GetTaskIdAndScriptTicketFromScriptExecutionId();
            var builder = ExecuteScriptCommandBuilderFactory.CreateInstallPackageCommandBuilder(sideEffect, packageStream, progressReporter, scriptTicket, taskId);
            builder.SetScript(sideEffect.Scripts);

            return builder.Build();
        }

        public static ExecuteScriptCommand Create(StartKubernetesScriptSideEffect sideEffect)
        {
            // Each script file's bytes are wrapped in a Halibut DataStream, and ToArray fixes the
            // set before it is passed to the builder.
            var scriptFiles = sideEffect.ScriptFiles.Select(s => new ScriptFile(s.Name, Halibut.DataStream.FromBytes(s.Content))).ToArray();

            var (taskId, scriptTicket) = sideEffect.ScriptExecutionId.GetTaskIdAndScriptTicketFromScriptExecutionId();

            var builder = new ExecuteKubernetesScriptCommandBuilder(taskId);
            builder
                .WithIsolationLevel(sideEffect.ScriptIsolationLevel)
                .WithIsolationMutexName(sideEffect.IsolationMutexName)
                .WithArguments(sideEffect.BootstrapperArguments)
                .WithFiles(scriptFiles)
                .WithScriptTicket(scriptTicket);

            // The mapped image configuration is always passed on; the builder method decides what
            // an absent configuration means.
            var imageConfiguration = MapFromKubernetesImageConfigurationDtoToKubernetesImageConfiguration.Map(sideEffect.KubernetesImageConfiguration);
            builder.WithOptionalKubernetesImageConfiguration(imageConfiguration);

            // The optional settings below are applied only when the side effect carries them, so
            // otherwise the builder's defaults stand.
            if (sideEffect.ServiceAccountName is not null)
                builder.WithScriptPodServiceAccountName(sideEffect.ServiceAccountName);

            if (sideEffect.IsolationMutexTimeout.HasValue)
                builder.WithIsolationMutexTimeout(sideEffect.IsolationMutexTimeout!.Value);

            if (sideEffect.AuthContext is not null)
            {
                builder.WithAuthContext(sideEffect.AuthContext);
            }

            builder.SetScript(sideEffect.Scripts);

            // A raw script is marked on the builder only after SetScript has run.
            if (sideEffect.IsRaw)
                builder.IsRawScript();

            if (sideEffect.TargetPlatform is not null)
                builder.WithScriptPodPlatform(sideEffect.TargetPlatform);

            return builder.Build();
        }

        public static ExecuteScriptCommand Create(StartKubernetesPackageInstallationScriptSideEffect sideEffect, Stream packageStream, IProgressReporter progressReporter)
        {
            // The upload message names the package, e.g. package Acme.Web at version 1.2.0 gives
            // "Uploading Acme.Web package, version 1.2.0".
            var message = $"Uploading {sideEffect.DeploymentPackageVersion.PackageId} package, version {sideEffect.DeploymentPackageVersion.Version}";

            // Wraps the stream so every progress callback reports the upload progress together
            // with the fixed message above.
            var stream = packageStream.ToDataStreamWithProgressReporting(progress => progressReporter.UpdateProgress(progress, message));

            var scriptFile = new ScriptFile(sideEffect.PackageFilename, stream);

            var (taskId, scriptTicket) = sideEffect.ScriptExecutionId.GetTaskIdAndScriptTicketFromScriptExecutionId();

            // Unlike the Kubernetes script overload, this sets only the mutex name, the single
            // package file and the ticket, with no isolation level, arguments or image
            // configuration.
            var builder = new ExecuteKubernetesScriptCommandBuilder(taskId)
                .WithIsolationMutexName(sideEffect.IsolationMutexName)
                .WithScriptFile(scriptFile)
                .WithScriptTicket(scriptTicket);

            builder.SetScript(sideEffect.Scripts);

            return builder.Build();
        }
    }
}
