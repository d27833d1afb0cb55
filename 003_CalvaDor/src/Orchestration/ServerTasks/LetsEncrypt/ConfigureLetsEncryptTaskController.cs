/*
 * Sets up an HTTPS listener for this node with a Let's Encrypt certificate, as a server task split
 * across a server restart. On the first run it validates the request and registers with Let's
 * Encrypt. It then answers the HTTP challenge, stores the certificate in LocalMachine\My and binds
 * it to the port with netsh. If the listen prefix already exists the task finishes there;
 * otherwise it adds the prefix, schedules a restart, writes its own arguments into the task record
 * and pauses. When the task resumes with PausedTaskId equal to its own id, it replays the restart
 * log, clears the node's drain flag and saves the Let's Encrypt configuration.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Licensing;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Core.WebPortal;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Migrations.Util;
using Octopus.Shared;
using Octopus.Shared.Util;
using Octopus.TinyTypes;
using Octopus.TinyTypes.Json;

namespace CalvaDor.Orchestration.ServerTasks.LetsEncrypt;

[TaskController("ConfigureLetsEncrypt", typeof(ConfigureLetsEncryptTaskArguments))]
public class ConfigureLetsEncryptTaskController(
    ConfigureLetsEncryptTaskArguments taskArguments,
    IWritableNodeWebPortalConfigurationStore nodeWebPortalConfigurationStore,
    ITaskContext taskContext,
    IOctopusClusterService octopusClusterService,
    ILetsEncryptWrapper letsEncryptWrapper,
    IServerRestarter serverRestarter,
    INodeMaintenanceModeHelper nodeMaintenanceModeHelper,
    ITaskLogFactory taskLogFactory,
    IUnitOfWorkExecutor unitOfWorkExecutor,
    ITaskLog taskLog)
    : ITaskController
{
    /// <summary>
    /// Used, wrapped in braces, as the appid of the netsh sslcert binding made in
    /// ConfigureCertificateOnHttpListener.
    /// </summary>
    const string CertificateBindingAppID = "E2096A4C-2391-4BE1-9F17-E353F930E7F1"; // this is A UID for calvador application and it will not be changed

    public async Task Execute(CancellationToken cancellationToken)
    {
        await Task.Run(async () =>
        {
            // SaveState writes the current task id into PausedTaskId before pausing, so a match
            // means this is the run resumed after the restart and only the finishing steps remain.
            if (taskArguments.PausedTaskId == taskContext.TaskId)
            {
                FinaliseConfiguration();
                return;
            }

            await GetAndApplyCertificate(cancellationToken);
        }, cancellationToken);
    }

    private void FinaliseConfiguration()
    {
        // Reopens the "Configuring server" block through the correlation id saved by SaveState, so
        // output after the restart continues in the same block of the task log.
        var log = taskLogFactory.Create(taskArguments.LoggingBlockCorrelationId);

        // WorkingDirectory is the directory the restarter returned and SaveState persisted; the
        // restart log is read from there.
        var restartLogFile = Path.Combine(taskArguments.WorkingDirectory, "RestartServer.log");

        if (File.Exists(restartLogFile))
        {
            log.Verbose("");
            log.Verbose("Restart Log");
            log.Verbose("---------------------------------------------------------");

            var allLines = File.ReadAllLines(restartLogFile);
            foreach (var line in allLines) log.Verbose(line);
        }
        else
        {
            log.Warn("Could not find the restart log file " + restartLogFile);
        }

        log.Info("Disabling maintenance mode to allow web connections");
        // Lets web traffic reach this node again now that the restarted server listens on the new
        // prefix.
        nodeMaintenanceModeHelper.SetDrain(false);

        log.Info("Server is now setup and successfully listening on https://" + taskArguments.DnsName +
                 (taskArguments.HttpsPort == 443
                     ? ""
                     : $":{taskArguments.HttpsPort}"));

        SaveConfigurationSettings();

        taskLogFactory.Finish(log);
    }

    private void SaveConfigurationSettings()
    {
        // Runs synchronously via AsSync: the singleton LetsEncryptConfiguration is loaded,
        // UpdateConfiguration copies the task arguments into it, including the thumbprint and
        // expiry set in SetCertificate, and it is written back.
        unitOfWorkExecutor.Execute<IOctopusQueryExecutor>(async (queryExecutor, cancellationToken) =>
        {
            await Task.CompletedTask;
            var config = queryExecutor.Load<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId);
            taskArguments.UpdateConfiguration(config);
            queryExecutor.Update(config);
        }, CancellationToken.None).AsSync();
    }

    private async Task GetAndApplyCertificate(CancellationToken cancellationToken)
    {
        taskLog.Info("Setting up SSL/TLS certificate using Let's Encrypt");

        try
        {
            // Both pre-checks run before anything is sent to Let's Encrypt, so a cluster or a
            // missing store permission fails early with a ControlledFailureException.
            await CheckThisIsNotAClusterConfiguration(cancellationToken);
            CheckWeCanWriteToTheCertificateStore();

            if (!ValidateRequest(taskLog, taskArguments, taskLogFactory))
                throw new ControlledFailureException("Validation failed.");

            // All four blocks are planned up front so the task log shows every stage from the
            // start; each stage's method finishes its own block.
            var registrationCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Registering with Let's Encrypt");
            var httpChallengeCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Responding to HTTP challenge");
            var certificateCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Requesting certificate");
            var configureCorrelator = taskLogFactory.PlanFutureBlock(taskLog, "Configuring server");

            // Authorize takes the object returned here, so registration must come first.
            var acme = letsEncryptWrapper.Register(registrationCorrelator, taskArguments.RegistrationEmailAddress,
                taskArguments.AcceptLetsEncryptTermsOfService);
            var certificate = letsEncryptWrapper.Authorize(acme,
                httpChallengeCorrelator, taskArguments.DnsName);
            SetCertificate(certificate, certificateCorrelator);
            ConfigureServer(configureCorrelator);
        }
        catch
        {
            //If something went wrong, make sure to re-enable traffic to this node.
            taskLog.Info("Disabling maintenance mode to allow web connections");
            nodeMaintenanceModeHelper.SetDrain(false);

            // Rethrows the original exception so the task still fails with it after traffic to the
            // node is restored.
            throw;
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure logs Fatal in the "Validating request"
    /// block and returns false. The finally finishes that block on every return path. Being static,
    /// it depends only on its parameters.
    /// </summary>
    internal static bool ValidateRequest(ITaskLog log, ConfigureLetsEncryptTaskArguments taskArguments,
        ITaskLogFactory taskLogFactory)
    {
        var validateCorrelator = taskLogFactory.PlanFutureBlock(log, "Validating request");
        try
        {
            validateCorrelator.Info("Validating parameters and pre-requisites");

            if (string.IsNullOrWhiteSpace(taskArguments.DnsName))
            {
                validateCorrelator.Fatal("The DnsName must be provided");
                return false;
            }

            if (taskArguments.DnsName.StartsWith("http://") || taskArguments.DnsName.StartsWith("https://"))
            {
                validateCorrelator.Fatal(
                    "The DnsName must not be a URL (e.g. it should be octopus.example.com not https://octopus.example.com)");
                return false;
            }

            if (string.IsNullOrWhiteSpace(taskArguments.RegistrationEmailAddress))
            {
                validateCorrelator.Fatal("The RegistrationEmailAddress must be provided");
                return false;
            }

            if (!taskArguments.AcceptLetsEncryptTermsOfService)
            {
                validateCorrelator.Fatal("We cannot proceed unless you have agreed to the Let's Encrypt Terms of Service");
                return false;
            }

            // Zero is treated as unset; any other port value passes here.
            if (taskArguments.HttpsPort == 0)
            {
                validateCorrelator.Fatal("The https port must be specified");
                return false;
            }

            // An empty or whitespace IPAddress is allowed and later means binding on 0.0.0.0.
            if (!string.IsNullOrWhiteSpace(taskArguments.IPAddress))
            {
                IPAddress.TryParse(taskArguments.IPAddress, out var parsed);
                if (parsed == null || parsed.ToString() != taskArguments.IPAddress)
                {
                    validateCorrelator.Fatal("The specified IP address " + taskArguments.IPAddress + " is not valid");
                    return false;
                }
            }

            validateCorrelator.Info("All looking good - full steam ahead");
            return true;
        }
        finally
        {
            taskLogFactory.Finish(validateCorrelator);
        }
    }

    private void SetCertificate(X509Certificate2 pfxCert, ITaskLog certificateLogCorrelator)
    {
        try
        {
            // Stored on the arguments so the values reach both the saved LetsEncryptConfiguration
            // and the serialized task arguments.
            taskArguments.CertificateExpiryDate = pfxCert.NotAfter;
            taskArguments.CertificateThumbprint = pfxCert.Thumbprint;

            // The certificate must be in LocalMachine\My before the netsh binding, which refers to
            // it by thumbprint with certstorename=My.
            SaveCertificateToCertStore(pfxCert, certificateLogCorrelator);
            ConfigureCertificateOnHttpListener(pfxCert, certificateLogCorrelator);
            // The block is finished only on success; on failure the exception is logged into it
            // and rethrown to GetAndApplyCertificate.
            taskLogFactory.Finish(certificateLogCorrelator);
        }
        catch (Exception ex)
        {
            certificateLogCorrelator.Error(ex);
            throw;
        }
    }

    private void ConfigureServer(ITaskLog configureLogCorrelator)
    {
        try
        {
            var newListenPrefix = "https://" + taskArguments.DnsName + (taskArguments.HttpsPort == 443
                ? ""
                : $":{taskArguments.HttpsPort}") + taskArguments.Path;
            if (nodeWebPortalConfigurationStore.GetListenPrefixes().Any(x => newListenPrefix.Equals(x.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)))
            {
                configureLogCorrelator.Info("Server is already listening on '" + newListenPrefix + "'");
                configureLogCorrelator.Info("Certificate renewed successfully");
                SaveConfigurationSettings();
                taskLogFactory.Finish(configureLogCorrelator);
                return;
            }

            configureLogCorrelator.Info("Adding '" + newListenPrefix + "' to listen prefixes");
            
            // The new prefix goes first, and Union drops exact duplicates from the existing list.
            nodeWebPortalConfigurationStore.SetListenPrefixes(new[] {newListenPrefix}
                .Union(nodeWebPortalConfigurationStore.GetListenPrefixes()).ToArray());

            // The restart is given the current process id; the returned working directory is where
            // FinaliseConfiguration later looks for RestartServer.log.
            var response = serverRestarter.ScheduleRestart(taskContext, configureLogCorrelator,
                Process.GetCurrentProcess().Id);
            SaveState(response.WorkingDirectory, configureLogCorrelator);
            //After requesting the restart, put this task into a paused state.
            //This allows the chain of tasks to continue which is needed to avoid
            //blocking the resources for a task to run that is triggered after this one.
            taskContext.Pause();
        }
        catch (Exception ex)
        {
            configureLogCorrelator.Error(ex);
            throw;
        }
    }

    private void SaveState(string workingDirectory, ITaskLog configureLogCorrelator)
    {
        unitOfWorkExecutor.Execute<IDocumentStore<ServerTask, string>>(
            async (serverTaskDocumentStore, cancellationToken) =>
            {
                // The task record is taken with a lock while its Arguments are overwritten.
                var currentTask = await serverTaskDocumentStore.GetWithLockAsync(taskContext.TaskId, cancellationToken);
                // These three values are what the resumed run needs: PausedTaskId routes Execute
                // to FinaliseConfiguration, WorkingDirectory locates the restart log, and the
                // correlation id reopens the configuring block.
                taskArguments.PausedTaskId = taskContext.TaskId;
                taskArguments.WorkingDirectory = workingDirectory;
                taskArguments.LoggingBlockCorrelationId = configureLogCorrelator.CorrelationId.ToCorrelationId();

                // TinyTypeJsonConverter is registered so tiny-typed argument values are written
                // through their JSON converter when the arguments are stored as a JObject.
                var settings = new JsonSerializerSettings
                {
                    Converters = { new TinyTypeJsonConverter() },
                };
                currentTask.Arguments = JObject.FromObject(taskArguments, JsonSerializer.Create(settings));
                await serverTaskDocumentStore.Update(currentTask, cancellationToken);
            }, CancellationToken.None).AsSync();
    }

    private void ConfigureCertificateOnHttpListener(X509Certificate2 certificate, ITaskLog taskLog)
    {
        var ipAddress = string.IsNullOrWhiteSpace(taskArguments.IPAddress) ? "0.0.0.0" : taskArguments.IPAddress;
        taskLog.Info($"Removing any existing ssl certs on http listener {ipAddress}:{taskArguments.HttpsPort}");
        var runner = new CommandLineRunner();
        // The delete fails when no binding exists yet, so its exit code is ignored; the following
        // add then does not collide with a binding left on the same ipport.
        var invocation = new CommandLineInvocation("netsh.exe",
            $"http delete sslcert ipport={ipAddress}:{taskArguments.HttpsPort}", string.Empty);
        invocation.IgnoreFailedExitCode = true;
        runner.Execute(invocation, taskLog);
        taskLog.Info(
            $"Adding ssl cert with thumbprint {certificate.Thumbprint} on http listener {ipAddress}:{taskArguments.HttpsPort}");
        // The tripled braces in the interpolated string produce the appid wrapped in literal
        // braces.
        invocation = new CommandLineInvocation("netsh.exe",
            $"http add sslcert ipport={ipAddress}:{taskArguments.HttpsPort} appid={{{CertificateBindingAppID}}} certhash={certificate.Thumbprint} certstorename=My",
            string.Empty);
        runner.Execute(invocation, taskLog);
    }

    private void SaveCertificateToCertStore(X509Certificate2 certificate, ITaskLog taskLog)
    {
        X509Store store = null!;
        try
        {
            taskLog.Info("Saving certificate to certificate store 'LocalMachine\\My'");
            store = new X509Store("My", StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // Skips the add when the same certificate is already present, as on a repeated run.
            if (!store.Certificates.Contains(certificate))
                store.Add(certificate);
        }
        finally
        {
            store?.Close();
        }
    }

    private async Task CheckThisIsNotAClusterConfiguration(CancellationToken cancellationToken)
    {
        // Zero or one active node passes; two or more fail, because the certificate and binding
        // are set up on this node only.
        var activeNodes = await octopusClusterService.GetAllActiveNodes(cancellationToken);
        if (activeNodes.Count > 1)
            throw new ControlledFailureException("Let's Encrypt is not supported on a HA cluster");
    }

    private void CheckWeCanWriteToTheCertificateStore()
    {
        try
        {
            // Opening read-write is the probe. Only a CryptographicException is turned into the
            // failure message below; any other exception propagates unchanged.
            var certificateStore = new X509Store("My", StoreLocation.LocalMachine);
            certificateStore.Open(OpenFlags.ReadWrite);
            certificateStore.Close();
        }
        catch (CryptographicException ex)
        {
            throw new ControlledFailureException(
                "The account that Octopus is running under does not have permission to save certificates to the 'LocalMachine\\My' certificate store. We received an error '" +
                ex.Message.Trim('\n', '\r') +
                "' while opening the certificate store. Unfortunately, we need permission to this store be able to handle the Let's Encrypt certificate flow. Aborting.");
        }
    }
}
