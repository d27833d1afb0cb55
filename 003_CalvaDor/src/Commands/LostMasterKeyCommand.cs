/*
 * Recovers from a lost master key by generating a new one and wiping everything that depended on
 * the old one. Start validates the connection string, the two confirmation switches and the
 * database schema, and checks that the current key really fails to decrypt the stored global
 * certificate unless that test is skipped. It then saves a new key to configuration and
 * re-registers IMasterKeyEncryption in the shared Autofac scope. Next it replaces the global
 * certificate and runs each reset action in ResetActions, plus the user PII actions when
 * requested, recording every document in a LostMasterKeyReport. Finally it writes the key, the
 * certificate as a PFX and the report into the current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Autofac;
using Nancy.Bootstrappers.Autofac;
using Nevermore;
using Octopus.Data.Model;
using Newtonsoft.Json;
using Octopus.Core.Configuration;
using Octopus.Core.Initialization;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Security;
using Octopus.Shared.Security.Certificates;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using KeyValue = Octopus.Core.Model.PropertyValue;
using Machine = Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget;

namespace CalvaDor.Commands
{
    /// <summary>
    /// The constructor registers command-line switches whose handlers set the flags that Start
    /// reads; nothing is validated until Start runs.
    /// </summary>
    public class LostMasterKeyCommand : AbstractStandardCommand
    {
        /// <summary>
        /// Shared lifetime scope: Start updates it with a replacement IMasterKeyEncryption
        /// registration and then resolves the store, event store and certificate generator from it.
        /// </summary>
        private readonly ILifetimeScope container;
        /// <summary>
        /// These lazy dependencies are only dereferenced inside Start, so building the command does
        /// not read configuration.
        /// </summary>
        private readonly Lazy<ISqlDatabaseConnectionString> relationalDatabaseConnectionConfig;
        private readonly Lazy<IMasterKeyConfiguration> masterKeyConfiguration;
        private readonly Lazy<DatabaseUpgradeScriptDependencies> upgradeScriptDependencies;

        /// <summary>
        /// Each flag starts false and becomes true only when its switch is present; the handlers
        /// ignore the switch value.
        /// </summary>
        private bool iReallyWantToResetAllMySensitiveData;
        private bool iHaveBackedUpMyDatabase;
        private bool upgradeDatabase;
        private bool skipCurrentMasterKeyTest;
        private bool scrubPii;

        public LostMasterKeyCommand(ILifetimeScope container, IApplicationInstanceSelector instanceSelector, Lazy<ISqlDatabaseConnectionString> relationalDatabaseConnectionConfig, Lazy<IMasterKeyConfiguration> masterKeyConfiguration, Lazy<DatabaseUpgradeScriptDependencies> upgradeScriptDependencies) : base(instanceSelector)
        {
            this.container = container;
            this.relationalDatabaseConnectionConfig = relationalDatabaseConnectionConfig;
            this.masterKeyConfiguration = masterKeyConfiguration;
            this.upgradeScriptDependencies = upgradeScriptDependencies;
            Options.Add("iReallyWantToResetAllMySensitiveData", "Confirm you really want to generate a new master key and reset all your sensitive data.", v => { iReallyWantToResetAllMySensitiveData = true; });
            Options.Add("iHaveBackedUpMyDatabase", "Confirm you have taken a backup of your database in its current state. If something goes wrong at least you can start again from that point in time.", v => { iHaveBackedUpMyDatabase = true; });
            Options.Add("upgradeDatabase", "Confirm you are willing to let Octopus upgrade the schema of your database so it can safely load and save data in the expected format.", v => { upgradeDatabase = true; });
            Options.Add("skipCurrentMasterKeyTest", @"By default this command will test whether the existing master key can decrypt the CalvaDor X.509 certificate. Use this switch if you are certain you want to ignore the results of this test.", v => { skipCurrentMasterKeyTest = true; });
            Options.Add("scrubPii", @"Use this switch to scrub all personally identifiable information from the database.", v => { scrubPii = true; });
        }

        /// <summary>
        /// The order matters: all checks that can refuse to run come before the first write, and
        /// the key is replaced before any data is loaded and re-saved.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            
            // Fails early, before any connection attempt, when no connection string is stored.
            if (string.IsNullOrWhiteSpace(relationalDatabaseConnectionConfig.Value.ExternalDatabaseConnectionString))
            {
                throw new ControlledFailureException("The database connection string has not been configured yet. Use the 'CalvaDor.exe database --connectionString=\"YOUR-CONNECTION-STRING\"' command to configure your database connection string.");
            }

            if (!SqlServerManager.IsValidConnectionString(relationalDatabaseConnectionConfig.Value.ExternalDatabaseConnectionString, out var connectionError))
            {
                throw new ControlledFailureException($"The connection string is not valid: {connectionError}. Use the 'CalvaDor.exe database --connectionString=\"YOUR-CONNECTION-STRING\"' command to configure your database connection string.");
            }

            // Both confirmations are required together; missing either stops the command before
            // the database is contacted.
            if (!iReallyWantToResetAllMySensitiveData)
            {
                throw new ControlledFailureException("Please confirm you really want to GENERATE A NEW MASTER KEY and RESET ALL YOUR SENSITIVE DATA. Execute this command again adding the --iReallyWantToResetAllMySensitiveData argument.");
            }

            if (!iHaveBackedUpMyDatabase)
            {
                throw new ControlledFailureException("Please confirm you have taken a backup of your database in its current state. If something goes wrong you can restore that backup and try again. Execute this command again adding the --iHaveBackedUpMyDatabase argument.");
            }

            // The connection description is logged so the operator can see which database is about
            // to be modified.
            var sqlServerManager = new SqlServerManager(relationalDatabaseConnectionConfig.Value.ExternalDatabaseConnectionString, Log);
            Log.Info("========== SQL Database Connection Details ========");
            Log.Info(sqlServerManager.GetConnectionStringDescription());
            Log.Info("===================================================");

            sqlServerManager.TestConnection();

            // The coordinator is disposed before any data is touched. If an upgrade runs, the
            // command returns straight after it, so the reset happens in a later run against the
            // upgraded schema.
            using (var upgradeCoordinator = DatabaseUpgradeCoordinatorFactory.BuildDefault(relationalDatabaseConnectionConfig.Value.ExternalDatabaseConnectionString, upgradeScriptDependencies.Value))
            {
                if (upgradeCoordinator.IsUpgradeRequired())
                {
                    if (upgradeDatabase)
                    {
                        upgradeCoordinator.Upgrade();
                        Log.Info("The database has been upgraded. Please run this command again to reset all your sensitive data.");
                        return;
                    }
                    // Without --upgradeDatabase, an outdated schema is a hard stop rather than an
                    // automatic upgrade.
                    throw new ControlledFailureException($"The database is not using the correct schema for {Core.Properties.OctopusApplication.InformationalVersion}. This indicates you have downloaded a newer version of CalvaDor to perform the recovery. Please use the same version of CalvaDor to perform this recovery. Otherwise you can run this command again adding the --upgradeDatabase argument to try upgrading the database, however this may fail if any of the upgrade scripts attempt to decrypt data encrypted with the missing master key.");
                }
            }

            // Check the master key doesn't match
            var masterKey = masterKeyConfiguration.Value.MasterKey;
            // The && short-circuits: with --skipCurrentMasterKeyTest the database is never
            // queried. Otherwise a key that still decrypts the certificate blocks the reset.
            if (!skipCurrentMasterKeyTest && MasterKeyMatchesExistingDatabase(sqlServerManager, masterKey))
            {
                throw new ControlledFailureException("We were able to decrypt the CalvaDor X.509 certificate using the current master key. This indicates there is nothing wrong with your master key. If you are certain you still want to generate a new master key and reset all your sensitive data please run this command again adding the --skipCurrentMasterKeyTest argument.");
            }

            // The PII actions are merged into the same static ResetActions table, so they run in
            // the single loop below.
            if (scrubPii)
            {
                Log.Info("Also going to scrub personally identifiable information (PII) from this database.");

                ResetActions.AddRange(PersonallyIdentifiableInformationResetActions);
            }

            // One local timestamp in yyyyMMdd-HHmmss form gives the three exported files a shared
            // suffix.
            var now = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            Log.Info("Replacing the existing master key with a newly generated master key.");
            
            // The new key is stored in configuration before the container update, because the
            // replacement registration resolves IMasterKey from the container and its constructor
            // checks the key it receives.
            var newMasterKey = MasterKeyEncryption.GenerateKey();

            masterKeyConfiguration.Value.MasterKey = newMasterKey;
            
            // Make sure we wire up the new master key correctly for both the Nevermore store as well as everything else.
            container.Update(scopeBuilder =>
            {
                // This must be set before the registration is resolved; the
                // LostMasterKeyEncryption constructor throws while it is null and compares it
                // against the resolved IMasterKey.
                LostMasterKeyEncryption.ExpectedMasterKey = newMasterKey;
                // SingleInstance means every consumer resolved from here on shares the one
                // instance built by that constructor check.
                scopeBuilder.Register(c => new LostMasterKeyEncryption(c.Resolve<IMasterKey>())).As<IMasterKeyEncryption>().SingleInstance();
            });
            // Resolving immediately runs the constructor checks, and the type test below confirms
            // that the override registration is the one the container returns.
            var masterKeyEncryption = container.Resolve<IMasterKeyEncryption>();

            // Make sure this registration worked correctly.
            if (!(masterKeyEncryption is LostMasterKeyEncryption))
            {
                throw new Exception("Expected to resolve LostMasterKeyEncryption but got " + masterKeyEncryption.GetType().Name);
            }

            // The store and event store are resolved only after the re-registration, so they are
            // built from the updated container.
            var store = container.Resolve<IRawRelationalStore>();
            var eventStore = container.Resolve<IEventStore>();

            // This audit event commits in its own transaction before any scrubbing, so it stays
            // recorded even if a later step throws.
            using (var transaction = store.BeginTransaction())
            {
                eventStore.Store(transaction, Event.Build(EventCategory.Other, null).Append("Master key was replaced after being lost."));
                transaction.Commit();
            }

            var certificateGenerator = container.Resolve<ICertificateGenerator>();
            // The certificate is replaced first because the report needs the new certificate, and
            // the report is passed to every reset action.
            var newCertificate = ResetCalvaDorCertificate(store, eventStore, certificateGenerator);

            var report = new LostMasterKeyReport(newMasterKey, newCertificate);

            // Each action manages its own transactions. An exception that escapes an action ends
            // Start before any of the files below are written.
            foreach (var action in ResetActions)
            {
                action.Value.Invoke(store, eventStore, report);
            }

            var masterKeyExportPath = Path.Combine(Environment.CurrentDirectory, $"MasterKey-{now}.txt");
            // The key is written as Base64. The same string is the PFX password below and is also
            // printed in the report.
            File.WriteAllText(masterKeyExportPath, Convert.ToBase64String(newMasterKey));
            Log.Info($"Master key exported to: {masterKeyExportPath}");

            var certificateExportPath = Path.Combine(Environment.CurrentDirectory, $"CalvaDor-{now}.pfx");
            // The exported PFX contains the generated certificate, protected by the Base64 form of
            // the new master key.
            File.WriteAllBytes(certificateExportPath, newCertificate.Export(X509ContentType.Pfx, Convert.ToBase64String(newMasterKey)));
            Log.Info($"CalvaDor X.509 certificate exported to: {certificateExportPath}");
            Log.Info("Note: the password for this certificate is your new master key.");

            var reportPath = Path.Combine(Environment.CurrentDirectory, $"LostMasterKeyReport-{now}.txt");
            File.WriteAllText(reportPath, report.ToString());
            Log.Info($"Report exported to: {reportPath}");

            // The report is opened automatically only for an interactive user session on Windows.
            if (Environment.UserInteractive && PlatformDetection.IsRunningOnWindows)
            {
                Process.Start(reportPath);
            }
        }

        /// <summary>
        /// Reads the global certificate configuration JSON with a raw query, decrypts
        /// CertificateData with the given key, decodes the certificate and compares its thumbprint
        /// with the stored thumbprint. A CryptographicException from decryption or decoding counts
        /// as no match. Other exceptions, including those raised before the try block, are not
        /// caught.
        /// </summary>
        public bool MasterKeyMatchesExistingDatabase(SqlServerManager sqlServerManager, byte[] masterKey)
        {
            // We can only check for the global CalvaDor certificate, as we can only really decrypt the data we already know how to decrypt.
            var certificateConfigurationJson = sqlServerManager.ExecuteScalar<string>($"SELECT JSON FROM Configuration WHERE Id = '{CertificateConfiguration.GlobalId}'");
            var certificateConfiguration = JsonConvert.DeserializeObject<CertificateConfiguration>(certificateConfigurationJson);
            try
            {
                // The decrypted bytes are UTF-8 text holding the Base64-encoded certificate, which
                // is why they are turned back into a string before decoding.
                certificateConfiguration.CertificateData = Encoding.UTF8.GetString(MasterKeyEncryption.ToPlaintext(masterKey, EncryptedBytes.FromBase64(certificateConfiguration.CertificateData)));
                var certificate = CertificateEncoder.FromBase64String(certificateConfiguration.CertificateData);
                // A key that decrypts without error but yields a different certificate still
                // counts as no match.
                return certificate.Thumbprint == certificateConfiguration.Thumbprint;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Generates a new certificate and writes it as a fresh CertificateConfiguration under the
        /// global Id. Update replaces the stored row with this new object, and an Updated event is
        /// stored in the same transaction, so both commit together.
        /// </summary>
        private X509Certificate2 ResetCalvaDorCertificate(IRawRelationalStore store, IEventStore eventStore, ICertificateGenerator certificateGenerator)
        {
            using (var transaction = store.BeginTransaction(name: nameof(ResetCalvaDorCertificate)))
            {
                Log.Info("Replacing the CalvaDor X.509 certificate");

                var x509Certificate = certificateGenerator.GenerateNew("cn=Octopus Portal", Log);

                var certificateConfiguration = new CertificateConfiguration {Id = CertificateConfiguration.GlobalId};
                certificateConfiguration.SetX509Certificate(x509Certificate);
                transaction.Update(certificateConfiguration);
                eventStore.Store(transaction, new EventBuilder(EventCategory.Updated).Append("Replaced CalvaDor X.509 certificate"), certificateConfiguration);

                transaction.Commit();

                return x509Certificate;
            }
        }

        /// <summary>
        /// Collects per-type totals, scrubbed documents and scrubbing failures while the reset
        /// actions run, then renders them in ToString. The Record methods return this, so calls can
        /// be chained.
        /// </summary>
        public class LostMasterKeyReport
        {
            private readonly byte[] newMasterKey;
            private readonly X509Certificate2 newCertificate;

            /// <summary>
            /// Adds up the recorded totals of every type, so it counts documents examined, not
            /// documents changed. For example, Account 3 plus Worker 2 gives 5.
            /// </summary>
            private int TotalProcessed => totals.Sum(t => t.Value);
            readonly List<ModelDescription> scrubbedModels = new List<ModelDescription>();
            readonly List<UnscrubbedModelDescription> scrubbingErrors = new List<UnscrubbedModelDescription>();
            /// <summary>
            /// Totals are keyed by Type.Name. Recording the same name again overwrites the earlier
            /// count instead of adding to it.
            /// </summary>
            readonly Dictionary<string, int> totals = new Dictionary<string, int>();

            public LostMasterKeyReport(byte[] newMasterKey, X509Certificate2 newCertificate)
            {
                // Both values appear in the report header, so both are required.
                this.newMasterKey = newMasterKey ?? throw new ArgumentNullException(nameof(newMasterKey));
                this.newCertificate = newCertificate ?? throw new ArgumentNullException(nameof(newCertificate));
            }

            /// <summary>
            /// Builds the report: a header with the new key, the thumbprint and the counts, then
            /// fixed guidance, then per-type detail sections that appear only when there are
            /// scrubbed documents or errors.
            /// </summary>
            public override string ToString()
            {
                var sb = new StringBuilder();

                void AppendHeading(string heading)
                {
                    sb.AppendLine(new string('=', 80));
                    sb.AppendLine(heading.ToUpper());
                    sb.AppendLine(new string('=', 80));
                }

                void AppendSubHeading(string heading)
                {
                    sb.AppendLine();
                    sb.AppendLine(new string('-', 80));
                    sb.AppendLine(heading);
                    sb.AppendLine(new string('-', 80));
                }

                void AppendSubSubHeading(string heading)
                {
                    sb.AppendLine();
                    sb.AppendLine(heading);
                    sb.AppendLine(new string('-', 80));
                }

                AppendHeading("Lost master key report");

                sb.AppendLine("New master key: " + Convert.ToBase64String(newMasterKey));
                sb.AppendLine("New CalvaDor certificate thumbprint: " + newCertificate.Thumbprint);

                // Every ratio here uses TotalProcessed as the denominator. For example, 2 scrubbed
                // and 1 failed out of 5 examined prints 2/5 and 1/5.
                sb.AppendLine($"Processed {TotalProcessed} documents.");
                sb.AppendLine($"{scrubbedModels.Count}/{TotalProcessed} documents were scrubbed");
                sb.AppendLine($"{scrubbingErrors.Count}/{TotalProcessed} documents were left unscrubbed due to errors");

                AppendSubHeading("Replaced Master Key");
                sb.AppendLine("Your master key has been reset, and all of your sensitive values scrubbed and replaced with a nonsense value. You will need to re-enter all of your sensitive values. See below for a detailed list.");

                AppendSubHeading("Replaced CalvaDor X.509 certificate");
                sb.AppendLine($"You will need to update all of your Tentacles to trust the new thumbprint: {newCertificate.Thumbprint}");

                if (scrubbedModels.Any())
                {
                    AppendSubHeading($"{scrubbedModels.Count}/{TotalProcessed} documents were scrubbed");

                    // One line per type in name order, showing scrubbed over examined. For
                    // example, 2 of 3 accounts gives "Account: 2/3". The totals lookup requires
                    // that RecordTotal was called for every type name passed to RecordScrubbed.
                    scrubbedModels
                        .GroupBy(x => x.ModelType)
                        .Select(g => new
                        {
                            ModelType = g.Key,
                            Count = g.Count()
                        })
                        .OrderBy(x => x.ModelType).Aggregate(sb,
                        (b, x) => b.AppendLine($"{x.ModelType}: {x.Count}/{totals[x.ModelType]}"));

                    sb.AppendLine("You will need to re-enter the sensitive values for all of these documents before your deployments will work successfully again.");

                    // Lists each scrubbed document under its type heading, using
                    // ModelDescription.ToString.
                    foreach (var group in scrubbedModels.GroupBy(x => x.ModelType).OrderBy(g => g.Key))
                    {
                        AppendSubSubHeading(group.Key);
                        foreach (var model in group)
                        {
                            sb.AppendLine(model.ToString());
                        }
                    }
                }

                if (scrubbingErrors.Any())
                {
                    AppendSubHeading($"{scrubbingErrors.Count}/{TotalProcessed} documents remain unscrubbed due to errors");

                    sb.AppendLine("We tried to scrub the secrets from these documents but were not able to due to an error.");

                    // Failures are grouped by the type name stored in their inner
                    // ModelDescription, in the same way as the scrubbed list.
                    foreach (var group in scrubbingErrors.GroupBy(x => x.ModelDescription.ModelType).OrderBy(g => g.Key))
                    {
                        AppendSubSubHeading(group.Key);
                        foreach (var model in group)
                        {
                            sb.AppendLine(model.ToString());
                        }
                    }
                }

                return sb.ToString();
            }

            /// <summary>
            /// Called once per type before that type's documents are processed, so the summary
            /// lines above can find a total.
            /// </summary>
            public LostMasterKeyReport RecordTotal(Type modelType, int total)
            {
                totals[modelType.Name] = total;
                return this;
            }

            /// <summary>
            /// Only the descriptive strings are kept, not the model object itself.
            /// </summary>
            public LostMasterKeyReport RecordScrubbed(Type modelType, IId model)
            {
                var md = new ModelDescription(modelType, model);
                scrubbedModels.Add(md);
                return this;
            }

            /// <summary>
            /// The error text is stored alongside the description and printed after a colon.
            /// </summary>
            public LostMasterKeyReport RecordErrorScrubbing(Type modelType, IId model, string error)
            {
                var md = new UnscrubbedModelDescription(modelType, model, error);
                scrubbingErrors.Add(md);
                return this;
            }

            /// <summary>
            /// Captures names as strings at record time. ModelType is the requested type's name and
            /// is used for grouping, while Name is set only when the model implements INamed.
            /// </summary>
            private class ModelDescription
            {
                public ModelDescription(Type modelType, IId model)
                {
                    ModelType = modelType.Name;
                    RuntimeType = model.GetType().Name;
                    Name = (model as INamed)?.Name;
                    Id = model.Id;
                }

                public string ModelType { get; }
                public string RuntimeType { get; }
                public string Name { get; }
                public string Id { get; }

                /// <summary>
                /// A model with Name "Prod" and Id "Accounts-1" prints "Prod [Accounts-1]". A blank
                /// name prints only the Id.
                /// </summary>
                public override string ToString()
                {
                    if (!string.IsNullOrWhiteSpace(Name))
                    {
                        return Name + " [" + Id + "]";
                    }

                    return Id;
                }
            }

            /// <summary>
            /// Pairs a model description with the error message raised while scrubbing that model.
            /// </summary>
            private class UnscrubbedModelDescription
            {
                public UnscrubbedModelDescription(Type modelType, IId model, string error)
                {
                    Error = error;
                    ModelDescription = new ModelDescription(modelType, model);
                }

                public ModelDescription ModelDescription { get; }
                public string Error { get; }

                /// <summary>
                /// Prints in the form "Prod [Accounts-1]: message".
                /// </summary>
                public override string ToString()
                {
                    return $"{ModelDescription}: {Error}";
                }
            }
        }

        /// <summary>
        /// Per-type reset actions run by Start after the certificate is replaced. Each entry passes
        /// ResetModel a predicate that picks the documents holding sensitive content. Entries
        /// without a predicate (Account, Certificate, deployment target, Worker) re-save every
        /// document of that type.
        /// </summary>
        public static readonly Dictionary<Type, Action<IRawRelationalStore, IEventStore, LostMasterKeyReport>> ResetActions = new Dictionary<Type, Action<IRawRelationalStore, IEventStore, LostMasterKeyReport>>
        {
            {
                typeof(Account), (store, eventStore, report) =>
                {
                    ResetModel<Account>(store, eventStore, report);
                }
            },
            {
                typeof(ActionTemplate), (store, eventStore, report) =>
                {
                    // A template qualifies if any sensitive parameter has a default, or any
                    // property value is flagged sensitive. The ?. together with == true treats a
                    // null value as not sensitive.
                    ResetModel<ActionTemplate>(store, eventStore, report, at => at.Parameters.Any(p => p.IsSensitive && p.HasDefault) || at.Properties.Any(p => p.Value?.IsSensitive == true));
                }
            },
            {
                typeof(ActionTemplateVersion), (store, eventStore, report) =>
                {
                    ResetModel<ActionTemplateVersion>(store, eventStore, report, atv => atv.Parameters.Any(p => p.IsSensitive && p.HasDefault) || atv.Properties.Any(p => p.Value?.IsSensitive == true));
                }
            },
            {
                typeof(Certificate), (store, eventStore, report) =>
                {
                    // Every certificate gets the embedded dummy certificate bytes and its
                    // password, replacing the stored data.
                    ResetModel<Certificate>(store, eventStore, report, null, c =>
                    {
                        c.CertificateData = Convert.ToBase64String(LostMasterKeyDummyCertificate.Value);
                        c.Password = LostMasterKeyDummyCertificatePassword;
                    });
                }
            },
            {
                typeof(CommunityActionTemplate), (store, eventStore, report) =>
                {
                    ResetModel<CommunityActionTemplate>(store, eventStore, report, at => at.Parameters.Any(p => p.IsSensitive && p.HasDefault) || at.Properties.Any(p => p.Value?.IsSensitive == true));
                }
            },
            {
                typeof(Core.Model.Projects.Deployment), (store, eventStore, report) =>
                {
                    // Only deployments that carry a state object are re-saved.
                    ResetModel<Core.Model.Projects.Deployment>(store, eventStore, report, d => d.StateObject != null);
                }
            },            
            {
                typeof(DeploymentProcess), (store, eventStore, report) =>
                {
                    // Sensitive properties are looked for at step level and also on every action
                    // inside each step.
                    ResetModel<DeploymentProcess>(store, eventStore, report, d => d.Steps.SelectMany(s => s.Properties).Any(p => p.Value?.IsSensitive == true) || d.Steps.SelectMany(s => s.Actions).SelectMany(a => a.Properties).Any(p => p.Value?.IsSensitive == true));
                }
            },
            {
                typeof(Machine), (store, eventStore, report) =>
                {
                    ResetModel<Machine>(store, eventStore, report);
                }
            },
            {
                typeof(Feed), (store, eventStore, report) =>
                {
                    // A feed qualifies only when a non-blank password is stored.
                    ResetModel<Feed>(store, eventStore, report, f => !string.IsNullOrWhiteSpace(f.Password));
                }
            },
            {
                typeof(LibraryVariableSet), (store, eventStore, report) =>
                {
                    // A variable set qualifies when any of its sensitive templates has a default
                    // value; the project entry below uses the same rule.
                    ResetModel<LibraryVariableSet>(store, eventStore, report, lvs => lvs.Templates.Any(t => t.IsSensitive && t.HasDefault));
                }
            },
            {
                typeof(Project), (store, eventStore, report) =>
                {
                    ResetModel<Project>(store, eventStore, report, p => p.Templates.Any(t => t.IsSensitive && t.HasDefault));
                }
            },
            {
                typeof(Proxy), (store, eventStore, report) =>
                {
                    ResetModel<Proxy>(store, eventStore, report, p => !string.IsNullOrWhiteSpace(p.Password));
                }
            },
            {
                typeof(ServerTask), (store, eventStore, report) =>
                {
                    // A task qualifies when any of its property values is flagged sensitive.
                    ResetModel<ServerTask>(store, eventStore, report, st => st.Properties.Any(p => p.Value.IsSensitive));
                }
            },
            {
                typeof(SmtpConfiguration), ResetSmtpConfiguration
            },
            {
                typeof(TenantVariable), (store, eventStore, report) =>
                {
                    // A tenant variable qualifies only when its own value is sensitive; a null
                    // value does not qualify.
                    ResetModel<TenantVariable>(store, eventStore, report, v => v.Value?.IsSensitive == true);
                }
            },
            {
                typeof(VariableSet), (store, eventStore, report) =>
                {
                    // A variable set qualifies when at least one of its variables is marked
                    // sensitive.
                    ResetModel<VariableSet>(store, eventStore, report, vs => vs.Variables.Any(v=>v.IsSensitive));
                }
            },
            {
                typeof(Worker), (store, eventStore, report) =>
                {
                    ResetModel<Worker>(store, eventStore, report);
                }
            }
        };

        /// <summary>
        /// This one password opens the embedded PFX, re-exports it and is stored as the Password of
        /// every reset Certificate.
        /// </summary>
        private static readonly string LostMasterKeyDummyCertificatePassword = "Password01!";
        /// <summary>
        /// Loaded once, on first use by the Certificate reset. It requires a non-empty embedded
        /// resource with a private key whose validity has already ended, and returns the
        /// certificate re-exported as PFX bytes under the same password.
        /// </summary>
        private static readonly Lazy<byte[]> LostMasterKeyDummyCertificate = new Lazy<byte[]>(() =>
        {
            var resourceName = typeof(LostMasterKeyCommand).Namespace + ".LostMasterKeyDummyCertificate.pfx";
            using (var manifestResourceStream = typeof(LostMasterKeyCommand).Assembly.GetManifestResourceStream(resourceName))
            {
                if (manifestResourceStream == null || manifestResourceStream.Length == 0)
                {
                    throw new Exception($"The resource {resourceName} could not be loaded.");
                }
                // The buffer is sized from the stream length and filled with a single Read call.
                var resourceNameBytes = new byte[manifestResourceStream.Length];
                manifestResourceStream.Read(resourceNameBytes, 0, resourceNameBytes.Length);
                // Exportable storage is needed because the certificate is exported again below.
                var cert = new X509Certificate2(resourceNameBytes, LostMasterKeyDummyCertificatePassword, X509KeyStorageFlags.Exportable);
                if (!cert.HasPrivateKey)
                {
                    throw new Exception($"The dummy certificate loaded from {resourceName} does not have the private key.");
                }

                // The dummy certificate must already be past NotAfter; one that is still valid is
                // rejected.
                if (cert.NotAfter > DateTime.UtcNow)
                {
                    throw new Exception($"The dummy certificated loaded from {resourceName} should already be expired. This will hint to people the certificate needs to be updated.");
                }

                return cert.Export(X509ContentType.Pfx, LostMasterKeyDummyCertificatePassword);
            }
        });
        
        /// <summary>
        /// Handles the singleton SMTP configuration. Its total is always 1, and it is re-saved,
        /// audited and counted as scrubbed only when a password is set. Otherwise the transaction
        /// is disposed without a commit.
        /// </summary>
        private static void ResetSmtpConfiguration(IRawRelationalStore store, IEventStore eventStore, LostMasterKeyReport report)
        {
            using (var transaction = store.BeginTransaction(name: "LostMasterKeyCommand reset SMTP configuration"))
            {
                var model = transaction.LoadRequired<SmtpConfiguration>(SmtpConfiguration.SingletonId);
                report.RecordTotal(model.GetType(), 1);
                if (!string.IsNullOrWhiteSpace(model.SmtpPassword))
                {
                    transaction.Update(model);
                    eventStore.Store(transaction, new EventBuilder(EventCategory.Updated).Append("Scrubbed sensitive values"), model);
                    transaction.Commit();
                    report.RecordScrubbed(typeof(SmtpConfiguration), model);
                }
            }
        }

        /// <summary>
        /// Counts the documents of TModel and records the total, then streams every document
        /// ordered by Id. Each document selected by shouldScrub is passed to the optional scrub
        /// action and saved with an audit event in its own transaction. A failure on one document
        /// is recorded in the report and does not stop the others.
        /// </summary>
        static void ResetModel<TModel>(IRawRelationalStore store, IEventStore eventStore, LostMasterKeyReport report, Func<TModel, bool> shouldScrub = null, Action<TModel> scrub = null)
            where TModel : class, IId
        {
            // Streams out all the matching models, and updates any that need it
            using (var query = store.BeginTransaction(name: "LostMasterKeyCommand stream all " + typeof(TModel).Name))
            {
                // The count is a separate query run before streaming, so it is the total the
                // report shows for this type.
                var total = query.Query<TModel>().Count();
                report.RecordTotal(typeof(TModel), total);
                
                Log.Info($"Working on {typeof(TModel).Name}. Total: {total}");

                // Streaming happens inside the outer transaction while each save uses a new
                // transaction, so every scrubbed document commits on its own.
                foreach (var model in query.Query<TModel>().OrderBy(x => x.Id).Stream())
                {
                    try
                    {
                        // A null predicate gives null, and null != false is true, so every
                        // document is scrubbed. A predicate returning false skips the document,
                        // and one returning true scrubs it.
                        if (shouldScrub?.Invoke(model) != false)
                        {
                            Log.Info($"Scrubbing sensitive values in {model.Id}");
                            // Runs before the save, so the changed fields are written in the same
                            // transaction as the event.
                            scrub?.Invoke(model);
                            using (var transaction = store.BeginTransaction(name: "LostMasterKeyCommand save " + model.Id))
                            {
                                // The event carries the model's SpaceId when it implements
                                // IHaveSpace, and null otherwise.
                                eventStore.Store(transaction, new EventBuilder(EventCategory.Updated, (model as IHaveSpace)?.SpaceId).Append("Scrubbed sensitive values"), model);
                                transaction.Update(model);
                                transaction.Commit();
                            }
                            report.RecordScrubbed(typeof(TModel), model);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The document is recorded as unscrubbed with its formatted exception, and
                        // streaming continues with the next document.
                        report.RecordErrorScrubbing(typeof(TModel), model, ex.PrettyPrint());
                    }
                }
            }
        }

        /// <summary>
        /// Extra actions merged into ResetActions only when --scrubPii is given.
        /// </summary>
        public static readonly Dictionary<Type, Action<IRawRelationalStore, IEventStore, LostMasterKeyReport>> PersonallyIdentifiableInformationResetActions = new Dictionary<Type, Action<IRawRelationalStore, IEventStore, LostMasterKeyReport>>
        {
            {
                typeof(User), (store, eventStore, report) =>
                {
                    // No predicate is passed, so every user is rewritten.
                    ResetModel<User>(store, eventStore, report, null, user =>
                    {
                        if (!string.IsNullOrWhiteSpace(user.Username))
                        {
                            // Each identifying field is replaced by its HashCalculator.Hash value,
                            // and only when it is not blank, so blank fields stay as they were.
                            user.Username = HashCalculator.Hash(user.Username);
                        }
                        if (!string.IsNullOrWhiteSpace(user.DisplayName))
                        {
                            user.DisplayName = HashCalculator.Hash(user.DisplayName);
                        }
                        if (!string.IsNullOrWhiteSpace(user.EmailAddress))
                        {
                            user.EmailAddress = HashCalculator.Hash(user.EmailAddress);
                        }
                        // External and identity logins are cleared, and the password is replaced
                        // with a random value that is not recorded anywhere.
                        user.ExternalIdentifiers.Clear();
                        user.Identities.Clear();
                        // 48 random bytes encode to 64 Base64 characters, and the appended "Aa1!"
                        // guarantees an uppercase letter, a lowercase letter, a digit and a symbol
                        // whatever the random part contains.
                        user.SetPassword(Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)) + "Aa1!");
                    });
                }
            }
        };
        
        /// <summary>
        /// Encryption used after the reset: every encrypting method uses the new master key, while
        /// both decrypting methods ignore their input and return the UTF-8 text "LostMasterKey".
        /// </summary>
        private class LostMasterKeyEncryption : IMasterKeyEncryption
        {
            private readonly byte[] masterKey;
            /// <summary>
            /// A static hand-off set by Start just before resolving, because the container builds
            /// this class and passes only an IMasterKey.
            /// </summary>
            internal static byte[] ExpectedMasterKey { get; set; }
            
            /// <summary>
            /// Throws unless ExpectedMasterKey has been set and equals, byte for byte, the key that
            /// the container's IMasterKey supplies, so a wrong registration fails at resolve time.
            /// </summary>
            public LostMasterKeyEncryption(IMasterKey masterKeyConfiguration)
            {
                if (ExpectedMasterKey == null)
                {
                    throw new Exception("Please set the ExpectedMasterKey so we can validate the container is configured to use the new master key correctly.");
                }
                if (masterKeyConfiguration == null) throw new ArgumentNullException(nameof(masterKeyConfiguration));
                if (!ExpectedMasterKey.SequenceEqual(masterKeyConfiguration.MasterKey))
                {
                    throw new ArgumentException("Something must have gone wrong with the custom registration. The resolved master key does not match the expected master key.", nameof(masterKeyConfiguration));
                }

                masterKey = masterKeyConfiguration.MasterKey ?? throw new ArgumentException("The master key should not be null.");
            }

            public EncryptedBytes ToCiphertext(byte[] plaintext)
            {
                return MasterKeyEncryption.ToCiphertext(masterKey, plaintext, forceDetectable: true);
            }

            /// <summary>
            /// Whatever ciphertext is passed in, the result is the same constant bytes.
            /// </summary>
            public byte[] ToPlaintext(EncryptedBytes encrypted)
            {
                return Encoding.UTF8.GetBytes("LostMasterKey");
            }

            public Stream ReadAsCiphertext(Stream plaintext)
            {
                return MasterKeyEncryption.ReadAsCiphertext(masterKey, plaintext);
            }

            /// <summary>
            /// Returns a new stream of the constant text for any input, mirroring ToPlaintext.
            /// </summary>
            public Stream ReadAsPlaintext(Stream ciphertext)
            {
                return new MemoryStream(Encoding.UTF8.GetBytes("LostMasterKey"));
            }

            public Stream WriteCiphertextTo(Stream stream)
            {
                return MasterKeyEncryption.WriteCiphertextTo(masterKey, stream);
            }
        }
    }
}
