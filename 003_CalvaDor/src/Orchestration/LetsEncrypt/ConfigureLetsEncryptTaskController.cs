/*
 * Obtains a certificate from the Let's Encrypt ACME service, installs it in the LocalMachine\My
 * store and binds it to the HTTPS port with netsh. It then restarts the server so it listens on
 * the new HTTPS prefix. Execute runs twice for one task. The first run validates, registers,
 * answers the HTTP-01 challenge, requests the certificate and configures the server, then saves
 * its arguments into the task record and pauses while a background PowerShell script restarts the
 * server. On resume, the saved PausedTaskId matches the task ID, so FinaliseConfiguration appends
 * the restart log to the same log block, leaves maintenance mode and persists the configuration.
 * Maintenance mode is entered before the restart and cleared after finalising or on any failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.WebPortal;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Scripts;
using Certes;
using Certes.Acme;
using Certes.Pkcs;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Repositories;
using Octopus.Core.Resources;
using Octopus.Core.Configuration;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.LetsEncrypt
{
    /// <summary>
    /// The same argument object is read for input and also written back: thumbprint, expiry and
    /// pause state are stored on it for later persistence.
    /// </summary>
    [TaskController("ConfigureLetsEncrypt", typeof(ConfigureLetsEncryptTaskArguments))]
    public class ConfigureLetsEncryptTaskController : ITaskController
    {
        readonly IRelationalStore store;
        readonly IScriptWorkspaceFactory scriptWorkspaceFactory;
        readonly IApplicationInstanceSelector applicationInstanceSelector;
        readonly ILetsEncryptChallengeRepository challengeRepository;
        readonly IOctopusClusterService octopusClusterService;
        readonly ILogWithContext log = Log.Octopus();
        /// <summary>
        /// Mutated during the run: GetCertificate sets the certificate thumbprint and expiry, and
        /// SaveState adds the pause fields before serialising the whole object into the task
        /// record.
        /// </summary>
        readonly ConfigureLetsEncryptTaskArguments taskArguments;
        readonly WebPortalConfigurationStore webPortalConfigurationStore;
        readonly ITaskContext taskContext;
        readonly ICalvaDorStorageConfiguration serverStorage;

        /// <summary>
        /// Passed as the appid of the netsh SSL binding in ConfigureCertificateOnHttpListener,
        /// wrapped in braces there.
        /// </summary>
        const string CertificateBindingAppID = "E2096A4C-2391-4BE1-9F17-E353F930E7F1";

        public ConfigureLetsEncryptTaskController(
            ConfigureLetsEncryptTaskArguments taskArguments, 
            WebPortalConfigurationStore webPortalConfigurationStore, 
            ITaskContext taskContext, 
            ICalvaDorStorageConfiguration serverStorage,
            IRelationalStore store,
            IScriptWorkspaceFactory scriptWorkspaceFactory,
            IApplicationInstanceSelector applicationInstanceSelector,
            ILetsEncryptChallengeRepository challengeRepository,
            IOctopusClusterService octopusClusterService)
        {
            this.store = store;
            this.scriptWorkspaceFactory = scriptWorkspaceFactory;
            this.applicationInstanceSelector = applicationInstanceSelector;
            this.challengeRepository = challengeRepository;
            this.octopusClusterService = octopusClusterService;

            this.taskArguments = taskArguments;
            this.webPortalConfigurationStore = webPortalConfigurationStore;
            this.taskContext = taskContext;
            this.serverStorage = serverStorage;
        }

        /// <summary>
        /// Chooses the path by comparing the stored PausedTaskId with the current task ID. They
        /// match only after SaveState has run for this task, so a first run gets and applies the
        /// certificate.
        /// </summary>
        public void Execute()
        {
            
            if (taskArguments.PausedTaskId == taskContext.TaskId)
            {
                // Paused tasks start from the beginning
                // This is ok.  We don't do anything destructive (until the restart has completed) 
                FinaliseConfiguration();
            }
            else
            {
                GetAndApplyCertificate();
            }
        }

        void FinaliseConfiguration()
        {
            // Reopens the "Configuring server" block using the correlation ID that SaveState
            // stored, so the finishing messages continue where the first run stopped.
            var thisLogger = LogContext.CreateNew(taskArguments.LoggingBlockCorrelationId);
            using (log.WithinBlock(thisLogger))
            {
                // The restart will have happened by now
                // Make sure we have appended the logs that the restart script has written,
                // then let everyone know we are done. 
                var restartServerLog = Path.Combine(taskArguments.WorkingDirectory, "RestartServer.log");
                // The folder comes from the workspace path saved by SaveState. A missing file is
                // only a warning, and finalising continues.
                if (File.Exists(restartServerLog))
                {
                    log.Verbose("");
                    log.Verbose("Restart Log");
                    log.Verbose("---------------------------------------------------------");
                    foreach (var line in File.ReadAllLines(restartServerLog))
                    {
                        log.Verbose(line);
                    }
                }
                else
                {
                   log.Warn($"Could not find the restart log file {restartServerLog}"); 
                }
                // Leaves the maintenance mode that ConfigureServer entered before the restart.
                SetDrain(false);
                log.Info($"Server is now setup and successfully listening on https://{taskArguments.DnsName}{(taskArguments.HttpsPort == 443 ? "" : $":{taskArguments.HttpsPort}")}");
                SaveConfigurationSettings();
                log.Finish();
            }
        }

        /// <summary>
        /// Loads the singleton Let's Encrypt configuration record, lets the task arguments update
        /// it, and saves and commits it in one transaction. Called from FinaliseConfiguration and
        /// from the renewal path in ConfigureServer, which skips the restart.
        /// </summary>
        private void SaveConfigurationSettings()
        {
            using (var trn = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "UpgradeAvailabilityInitializer"))
            {
                var letsEncryptConfig = trn.Load<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId);
                taskArguments.UpdateConfiguration(letsEncryptConfig);
                trn.Update(letsEncryptConfig);
                trn.Commit();
            }
        }

        /// <summary>
        /// The order follows the ACME flow: the account is registered before the DNS name is
        /// authorised, and the name is authorised before a certificate is issued for it. Any
        /// exception clears maintenance mode before rethrowing, so a failure after
        /// ConfigureServer's SetDrain(true) does not leave the node draining.
        /// </summary>
        void GetAndApplyCertificate()
        {
            log.Info("Setting up SSL/TLS certificate using Let's Encrypt");
            
            try
            {
                // Runs first, so a cluster with more than one online node fails before anything is
                // written or requested.
                CheckThisIsNotAClusterConfiguration();

                if (!ValidateRequest())
                    throw new ControlledFailureException("Validation failed.");

                // All four blocks are planned up front so they appear in the task log in this
                // order; each is entered later by the method that uses it.
                var registrationLogCorrelator = log.PlanFutureBlock("Registering with Let's Encrypt");
                var authorizeLogCorrelator = log.PlanFutureBlock("Responding to HTTP challenge");
                var retrieveCertificateCorrelator = log.PlanFutureBlock("Requesting certificate");
                var configureLogCorrelator =log.PlanFutureBlock("Configuring server");

                using (var client = new AcmeClient(WellKnownServers.LetsEncrypt))
                {
                    
                    Register(client, registrationLogCorrelator);  
                    Authorize(client, authorizeLogCorrelator);

                    GetCertificate(client, retrieveCertificateCorrelator);

                    ConfigureServer(configureLogCorrelator);
                }
            }
            catch
            {
                SetDrain(false);
                throw;
            }

        }

        /// <summary>
        /// - we are running as admin (yep, if not, we get a cryptographic exception when saving)
        /// </summary>
        bool ValidateRequest()
        {
            // Runs the checks in order and stops at the first failure, logging it as fatal and
            // returning false. GetAndApplyCertificate turns false into a
            // ControlledFailureException. The finally closes the block on every return path.
            var logCorrelator = log.PlanFutureBlock("Validating request");
            
            using (log.WithinBlock(logCorrelator))
            {
                try
                {
                    log.Info("Validating parameters and pre-requisites");
                    if (string.IsNullOrWhiteSpace(taskArguments.DnsName))
                    {
                        log.Fatal("The DnsName must be provided");
                        return false;
                    }
                    if (taskArguments.DnsName.StartsWith("http://") || taskArguments.DnsName.StartsWith("https://"))
                    {
                        log.Fatal("The DnsName must not be a url (ie, it should be octopus.example.com not https://octopus.example.com)");
                        return false;
                    }
                    if (string.IsNullOrWhiteSpace(taskArguments.RegistrationEmailAddress))
                    {
                        log.Fatal("The RegistrationEmailAddress must be provided");
                        return false;
                    }
                    if (taskArguments.AcceptLetsEncryptTermsOfService == false)
                    {
                        log.Fatal("We cannot proceed unless you have agreed to the Let's Encrypt Terms of Service");
                        return false;
                    }
                    // A port of 0 is treated as not specified.
                    if (taskArguments.HttpsPort == 0)
                    {
                        log.Fatal("The https port must be specified");
                        return false;
                    }
                    
                    // An empty IP address is allowed; the binding then uses 0.0.0.0.
                    if (!string.IsNullOrWhiteSpace(taskArguments.IPAddress))
                    {
                        IPAddress ipAddress;
                        IPAddress.TryParse(taskArguments.IPAddress, out ipAddress);
                        if (ipAddress == null || ipAddress.ToString() != taskArguments.IPAddress)
                        {
                            log.Fatal($"The specified IP address {taskArguments.IPAddress} is not valid");
                            return false;
                        }
                    }

                    try
                    {
                        // Opening LocalMachine\My read-write and closing it again checks for the
                        // permission that SaveCertificateToCertStore needs later. A missing
                        // permission therefore fails here, before any ACME request is made.
                        var store = new X509Store("My", StoreLocation.LocalMachine);
                        store.Open(OpenFlags.ReadWrite);
                        store.Close();

                    }
                    catch (CryptographicException ex)
                    {
                        log.Fatal(
                            "The account that Octopus is running under does not have permission to save certificates to the 'LocalMachine\\My' certificate store. " +
                            $"We received an error '{ex.Message.Trim('\n', '\r')}' while opening the certificate store. " +
                            "Unfortunately, we need permission to this store be able to handle the Let's Encrypt certificate flow. Aborting.");
                        return false;
                    }

                    log.Info("All looking good - full steam ahead");
                    return true;
                }
                finally 
                {
                    log.Finish();
                }
            }
        }

        /// <summary>
        /// Has two outcomes. If the HTTPS prefix is already listened on, it saves the configuration
        /// and finishes without restarting. Otherwise it adds the prefix, drains, waits for other
        /// tasks on this node, starts the restart script in the background, saves resume state and
        /// pauses the task.
        /// </summary>
        void ConfigureServer(LogContext configureLogCorrelator)
        {
            using (log.WithinBlock(configureLogCorrelator))
            {
                
                try
                {
                    var newListenPrefix = $"https://{taskArguments.DnsName}{(taskArguments.HttpsPort == 443 ? "" : $":{taskArguments.HttpsPort}")}";
                    var currentPrefixes = webPortalConfigurationStore.GetListenPrefixes();
                    // Listen prefixes are stored as one comma-separated string.
                    var existingListenPrefixes = currentPrefixes.Split(',').ToList();

                    if (existingListenPrefixes.Any(x => newListenPrefix.Equals(x.TrimEnd('/'), StringComparison.InvariantCultureIgnoreCase)))
                    {
                        log.Info($"Server is already listening on '{newListenPrefix}'");
                        log.Info($"Certificate renewed successfully");
                        SaveConfigurationSettings();
                        log.Finish();
                        return;
                    }

                    log.Info($"Adding '{newListenPrefix}' to listen prefixes");
                    // The new prefix goes first and all existing prefixes are kept after it.
                    webPortalConfigurationStore.SetListenPrefixes(newListenPrefix + "," + currentPrefixes);

                    log.Info("Draining connections from this server");
                    SetDrain(shouldDrain: true);

                    log.Info("Waiting for other tasks to complete");
                    // Blocks until no other running task remains on this node. If the task is
                    // cancelled, Wait on the token throws, the catch below rethrows, and
                    // GetAndApplyCertificate then clears the drain.
                    WaitForOtherTasksToFinish().Wait(taskContext.CancellationToken);
                    
                    log.Info("Restarting server...");
                    log.Info("If the restart does not automatically occur within 10 minutes, please manually restart the server and the take the node out of maintenance mode (Configuration -> Nodes)");
                    log.Info("If the server does not start automatically, please log into the server machine and start the services");

                    // This workspace holds the script, and its folder is where
                    // FinaliseConfiguration later looks for RestartServer.log.
                    var workspace = scriptWorkspaceFactory.GetWorkspace(ScriptTicket.Create(taskContext.TaskId));
                    CopyScriptToWorkingFolder(workspace);
                    
                    var thisAssembly = Assembly.GetExecutingAssembly().FullLocalPath();
                    // The assembly path and instance name are placed inside single-quoted
                    // PowerShell arguments below, so each single quote in them is doubled; e.g.
                    // C:\It's\x.exe becomes 'C:\It''s\x.exe'.
                    var instance = applicationInstanceSelector.GetCurrentInstance().InstanceName;

                    // Don't wait for the PowerShell to finish executing - we've got work to do.
                    SilentProcessRunner.ExecuteBackgroundCommand(PowerShell.GetFullPath(),
                        "-NonInteractive -NoProfile -NoLogo -ExecutionPolicy Unrestricted -Command \". .\\RestartServer.ps1 -pathToCalvaDorExe '" + thisAssembly?.Replace("'", "''") + "' -instanceName '" + instance?.Replace("'", "''") + "'\"",
                        workspace.WorkingDirectory, null, null);

                    // Saves the resume state after the script has started, so the next Execute for
                    // this task takes the FinaliseConfiguration path.
                    SaveState(workspace, configureLogCorrelator);

                    taskContext.Pause();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Requests the certificate and loads it with a persisted machine key. Records its expiry
        /// and thumbprint on the task arguments, which SaveState or SaveConfigurationSettings later
        /// persists. Then stores it in LocalMachine\My and binds it to the HTTPS port.
        /// </summary>
        void GetCertificate(AcmeClient client, LogContext certificateLogCorrelator)
        {
            using (log.WithinBlock(certificateLogCorrelator))
            {
                try
                {
                    var cert = ConvertToPfx(RequestCertificate(client));
                    
                    // We have a certificate, so save some meta data for next time we run the UI
                    taskArguments.CertificateExpiryDate = cert.NotAfter;
                    taskArguments.CertificateThumbprint = cert.Thumbprint;

                    // Must come before the binding, because netsh looks the certificate up by
                    // thumbprint in the My store.
                    SaveCertificateToCertStore(cert);

                    ConfigureCertificateOnHttpListener(cert);

                    log.Finish();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    throw;
                }
            }
        }

        void Authorize(IAcmeClient client, LogContext authorizeLogCorrelator)
        {
            using (log.WithinBlock(authorizeLogCorrelator))
            {
                try
                {
                    log.Info($"Creating new authorization for DNS name '{taskArguments.DnsName}'");
                    var authz = client.NewAuthorization(new AuthorizationIdentifier { Type = "dns", Value = taskArguments.DnsName}).Result;
                    log.Info($"Successfully created new authorization - status is '{authz.Data.Status}'");
                    
                    // First throws if the authorization offers no http-01 challenge; that
                    // exception is logged and rethrown like any other.
                    var challenge = authz.Data.Challenges.First(c => c.Type == "http-01");
                    var keyAuthorization = client.ComputeKeyAuthorization(challenge);

                    // prepare key authorization
                    challengeRepository.AddChallengeResponse(challenge.Token, keyAuthorization);
                    // The repository entry is keyed by the challenge token, the same token that
                    // ends this URL.
                    var url = $"http://{taskArguments.DnsName}/.well-known/acme-challenge/{challenge.Token}";
                    log.Info($"Waiting for request to {url} and responding with {keyAuthorization}");

                    // Tell the Boulder CA we are ready for challenge
                    var challengeResult = client.CompleteChallenge(challenge).Result;
                    
                    // Poll until valid
                    log.Info("Checking authorization status");
                    // Polls every 5 seconds while the status is "pending", with no limit on
                    // attempts. Any other status ends the loop, and only "valid" lets the method
                    // finish.
                    authz = client.GetAuthorization(challengeResult.Location).Result;
                    while (authz.Data.Status == "pending")
                    {
                        log.Info("Authorization is still 'pending'. Trying again in 5 seconds.");
                        Thread.Sleep(5000);
                        authz = client.GetAuthorization(challengeResult.Location).Result;
                    }
                    log.Info($"Authorization status is '{authz.Data.Status}'");

                    if (authz.Data.Status != "valid")
                    {
                        log.Warn($"The Let's Encrypt HTTP challenge failed with status '{authz.Data.Status}'.");
                        log.Warn($"This usually occurs when the url {url} is not publically accessible (it is requested by the LetsEncrypt.org server), or a network device prevents it from responding on port 80 with the challenge response '{keyAuthorization}'.");
                        throw new ControlledFailureException($"HTTP challenge by Let's Encrypt failed with status '{authz.Data.Status}'");
                    }

                    log.Finish();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    throw;
                }
            }
        }

        void Register(AcmeClient client, LogContext registerLogCorrelator)
        {
            using (log.WithinBlock(registerLogCorrelator))
            {
                try
                {
                    log.Info($"Registering using email address '{taskArguments.RegistrationEmailAddress}'");
                    // The contact is the address prefixed with mailto:. Because .Result and .Wait
                    // block, an ACME failure surfaces here as an AggregateException that is logged
                    // and rethrown.
                    var registration = client.NewRegistraton($"mailto:{taskArguments.RegistrationEmailAddress}").Result;

                    // Repeats the terms check from ValidateRequest, here with the actual terms URI
                    // from the registration in the message.
                    if (!taskArguments.AcceptLetsEncryptTermsOfService)
                        throw new ControlledFailureException($"You must accept the Let's Encrypt terms of service (current version available at {registration.GetTermsOfServiceUri()}) to continue");

                    log.Info($"Accepting the Let's encrypt terms of service at {registration.GetTermsOfServiceUri()}");
                    // Accepting the terms means setting the agreement to the URI returned by the
                    // registration and sending the update.
                    registration.Data.Agreement = registration.GetTermsOfServiceUri();
                    client.UpdateRegistration(registration).Wait();

                    log.Finish();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    throw;
                }
            }
        }


        void CopyScriptToWorkingFolder(IScriptWorkspace workspace)
        {
            // The resource name is this class's namespace plus ".RestartServer.ps1". The file is
            // written into the workspace folder, where the background command runs it by relative
            // path.
            var name = this.GetType().Namespace + ".RestartServer.ps1";

            using (Stream resourceStream = this.GetType().Assembly.GetManifestResourceStream(name))
            {
                // A missing resource fails ConfigureServer after drain has begun; the rethrow path
                // in GetAndApplyCertificate clears the drain.
                if (resourceStream == null)
                    throw new InvalidOperationException("Unable to find an embedded resource called '" + name + "'");
                using (Stream fileStream = File.OpenWrite(Path.Combine(workspace.WorkingDirectory, "RestartServer.ps1")))
                    resourceStream.CopyTo(fileStream);
            }
        }

        // This state means we can continue where we left off, and only supports a single http listener at the moment
        void SaveState(IScriptWorkspace workspace, LogContext configureLogCorrelator)
        {
            // Writes PausedTaskId, the workspace folder and the log block correlation ID into the
            // arguments, then replaces the stored task's Arguments with the serialised object. The
            // resumed run needs these to find RestartServer.log and to reopen the same log block.
            using (var trn = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(ConfigureLetsEncryptTaskController)}.{nameof(SaveState)}"))
            {
                var task = trn.Load<ServerTask>(taskContext.TaskId);
                taskArguments.PausedTaskId = taskContext.TaskId;
                taskArguments.WorkingDirectory = workspace.WorkingDirectory;
                taskArguments.LoggingBlockCorrelationId = configureLogCorrelator.CorrelationId;
                task.Arguments = JObject.FromObject(taskArguments);
                trn.Update(task);
                trn.Commit();
            }

        }

        AcmeCertificate RequestCertificate(AcmeClient client)
        {
            log.Info($"Requesting new certificate for 'CN={taskArguments.DnsName}'");
            // The signing request names only CN=DnsName; no other names are added.
            var csr = new CertificationRequestBuilder();
            csr.AddName("CN", taskArguments.DnsName);
            return client.NewCertificate(csr).Result;
        }

        public ThreadPriority ExecutionPriority
        {
            get { return ThreadPriority.Normal; }
        }

        /// <summary>
        /// Builds a PFX from the issued certificate and key and loads it back; the same password
        /// goes to Build and to the constructor so the bytes can be read. MachineKeySet puts the
        /// private key in the machine key store, PersistKeySet keeps it there after this object is
        /// gone, and Exportable allows later export.
        /// </summary>
        static X509Certificate2 ConvertToPfx(AcmeCertificate cert)
        {
            var pfxBuilder = cert.ToPfx();
            var password = "abcd1234";
            var pfxBytes = pfxBuilder.Build("OctopusPortal", password);
            return new X509Certificate2(pfxBytes, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        void ConfigureCertificateOnHttpListener(X509Certificate2 certificate)
        {
            var ipaddress = string.IsNullOrWhiteSpace(taskArguments.IPAddress) ? "0.0.0.0" : taskArguments.IPAddress;
            log.Info($"Removing any existing ssl certs on http listener {ipaddress}:{taskArguments.HttpsPort}");
            var runner = new CommandLineRunner();
            // Deleting first lets the add below succeed when a binding already exists on this
            // ip:port. Failure is ignored because there may be none.
            var invocation = new CommandLineInvocation("netsh.exe", $"http delete sslcert ipport={ipaddress}:{taskArguments.HttpsPort}", string.Empty) {IgnoreFailedExitCode = true};
            runner.Execute(invocation, log);

            log.Info($"Adding ssl cert with thumbprint {certificate.Thumbprint} on http listener {ipaddress}:{taskArguments.HttpsPort}");
            // The tripled braces in the interpolated string emit one literal pair, giving
            // appid={constant}. certstorename=My matches the store used by
            // SaveCertificateToCertStore.
            invocation = new CommandLineInvocation("netsh.exe", $"http add sslcert ipport={ipaddress}:{taskArguments.HttpsPort} appid={{{CertificateBindingAppID}}} certhash={certificate.Thumbprint} certstorename=My", string.Empty);
            runner.Execute(invocation, log);
        }

        void SaveCertificateToCertStore(X509Certificate2 certificate)
        {
            X509Store store = null;
            try
            {
                log.Info("Saving certificate to certificate store 'LocalMachine\\My'");
                store = new X509Store("My", StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // The Contains check stops the same certificate from being added twice, e.g. on a
                // repeated run.
                if (!store.Certificates.Contains(certificate))
                    store.Add(certificate);
            }
            finally
            {
                // Closes the store even if Open or Add throws; store is null only if the
                // constructor threw.
                store?.Close();
            }
        }

        private void CheckThisIsNotAClusterConfiguration()
        {
            using (var trn = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(ConfigureLetsEncryptTaskController)}.{nameof(CheckThisIsNotAClusterConfiguration)}"))
            {
                // Counts nodes not offline at the current time. More than one means another online
                // node exists, which fails the task; a lone node running this task passes.
                if (trn.Query<CalvaDorNode>().ToList().Count(n => !n.IsOffline(DateTimeOffset.Now)) > 1)
                {
                    throw new ControlledFailureException("Let's Encrypt is not supported on a HA cluster");
                }
            }
        }

        void SetDrain(bool shouldDrain)
        {
            using (var trn = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(ConfigureLetsEncryptTaskController)}.{nameof(SetDrain)}"))
            {
                var node = octopusClusterService.GetCurrentNode();
                // Repeated calls such as SetDrain(false) on a node not draining write and log
                // nothing; the transaction is then disposed without a commit.
                if (node.IsInMaintenanceMode != shouldDrain) // so not to constantly bump it for no reason
                {
                    node.IsInMaintenanceMode = shouldDrain;
                    trn.Update(node);
                    trn.Commit();
                    log.Info(shouldDrain
                        ? "Entering maintenance mode to drain all web connections"
                        : "Disabling maintenance mode to allow web connections");
                }
            }
        }

        /// <summary>
        /// Polls every 15 seconds for tasks in a running state on this node other than this one,
        /// and returns as soon as the count is 0. It returns normally if cancellation is seen at
        /// the loop check, but cancellation during the delay throws.
        /// </summary>
        async Task WaitForOtherTasksToFinish()
        {
            while (!taskContext.IsCancellationRequested)
            {
                int count;
                using (var trn = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(ConfigureLetsEncryptTaskController)}.{nameof(WaitForOtherTasksToFinish)}"))
                {
                    // The NOLOCK hint reads without taking shared locks, so the poll does not wait
                    // on the other tasks' open transactions.
                    count = trn.Query<ServerTask>().Hint("with (NOLOCK)")
                        .Where("State", SqlOperand.In, TaskStates.Running)
                        .Where("ServerNode", SqlOperand.Equal, serverStorage.ServerNodeName)
                        .Where("Id", SqlOperand.NotEqual, taskContext.TaskId)
                        .Count();

                    // The count only changes the log wording: 1 gets the singular message, 2 or
                    // more the plural.
                    switch (count)
                    {
                        case 0:
                            return;
                        case 1:
                            log.Verbose($"{count} other task is still running, waiting for it to finish...");
                            break;
                        default:
                            log.Verbose($"{count} other tasks are still running, waiting for them to finish...");
                            break;
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(15), taskContext.CancellationToken);
            }
        }

    }
}
