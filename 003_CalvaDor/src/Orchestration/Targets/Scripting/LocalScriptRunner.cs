/*
 * Runs a script on the local server. It builds an output filter, bootstraps a per-task workspace
 * and writes the command's files into it. Then it chooses the account and shell, executes the
 * script and uploads any artifacts the script reported, and deletes the workspace in every case.
 * On Windows the shell is PowerShell, or PowerShell Core when an environment variable opts in and
 * pwsh can be found; on other systems it is Bash. When a custom account is used, the workspace
 * receives that credential and a filtered copy of the server's environment, and artifact files are
 * read while impersonating the same account. The nested ThreadImpersonator obtains a Windows logon
 * token for that impersonation and on other systems just runs the action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Microsoft.Win32.SafeHandles;
using Octopus.Core;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Shared;
using Octopus.Shared.Scripts;
using Octopus.Shared.Util;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public class LocalScriptRunner : ILocalScriptRunner
    {
        /// <summary>
        /// Read only by UsePSCoreOnWindows; setting it has no effect on non-Windows hosts.
        /// </summary>
        const string UsePowerShellCoreEnvVarName = "OCTOPUS__WindowsLocalScriptRunner__UsePowerShellCore";
        
        readonly IScriptWorkspaceFactory workspaceFactory;
        readonly ITaskContext taskContext;
        readonly IArtifactFactory artifactFactory;
        readonly IArtifactStore artifactStore;
        readonly IBuiltInWorkerConfiguration builtInWorkerConfiguration;
        readonly ScriptOutputFilter.Factory scriptFilterFactory;
        readonly IOctopusFileSystem fileSystem;
        readonly ILogger logger;

        public LocalScriptRunner(
            IOctopusFileSystem fileSystem,
            IScriptWorkspaceFactory workspaceFactory,
            ITaskContext taskContext,
            IArtifactFactory artifactFactory,
            IArtifactStore artifactStore,
            IBuiltInWorkerConfiguration builtInWorkerConfiguration,
            ScriptOutputFilter.Factory scriptFilterFactory,
            ILogger logger)
        {
            this.workspaceFactory = workspaceFactory;
            this.taskContext = taskContext;
            this.artifactFactory = artifactFactory;
            this.artifactStore = artifactStore;
            this.builtInWorkerConfiguration = builtInWorkerConfiguration;
            this.scriptFilterFactory = scriptFilterFactory;
            this.fileSystem = fileSystem;
            this.logger = logger;
        }

        /// <summary>
        /// True only when the variable parses as a boolean true. bool.TryParse ignores case, so
        /// "TRUE" counts, while "1", "yes", an empty value or an absent variable all give false.
        /// </summary>
        public static bool UsePSCoreOnWindows()
        {
            var envValue = Environment.GetEnvironmentVariable(UsePowerShellCoreEnvVarName);
            return envValue != null && bool.TryParse(envValue, out var enableResult) && enableResult;
        }

        /// <summary>
        /// Depends only on the operating system. A host that runs PowerShell Core still reports
        /// PowerShell syntax.
        /// </summary>
        public ScriptSyntax ScriptSyntax => OperatingSystem.IsWindows() ? ScriptSyntax.PowerShell : ScriptSyntax.Bash;

        /// <summary>
        /// CalvaDor forces the server process's own account. Automatic leaves the decision to the
        /// built-in worker configuration inside Run.
        /// </summary>
        public enum SecurityContext
        {
            Automatic, CalvaDor
        }

        /// <summary>
        /// CalvaDor forces the server's own account. Automatic uses the configured custom
        /// account unless the built-in worker is set to the default account.
        /// </summary>
        public async Task<ScriptResult> Run(ExecuteScriptCommand command, ITaskLog taskLog, ScriptOutputActionHandler scriptOutputActionHandler, CancellationToken cancellationToken, SecurityContext securityContext = SecurityContext.Automatic)
        {
            // The filter is the sink for all script output, which reaches it through localLog. It
            // is read back after execution for artifacts, output variables, service messages and
            // the result message.
            var filter = scriptFilterFactory(taskLog, new SerilogCalamariDataLogger(logger), scriptOutputActionHandler);
            var localLog = new LocalScriptLog(filter);

            // The ticket comes from the task id, so the workspace belongs to this server task.
            var ticket = ScriptTicketFactory.Create(taskContext.TaskId);
            var workspace = workspaceFactory.GetWorkspace(ticket);

            // The finally block deletes the workspace even when saving files, executing the script
            // or collecting artifacts throws.
            try
            {
                workspace.IsolationLevel = command.IsolationConfiguration.IsolationLevel;
                workspace.ScriptArguments = command.Arguments;
                // The isolation level and arguments are set on the workspace before the script
                // body is bootstrapped into it.
                workspace.BootstrapScript(command.ScriptBody);

                // Files are written one after another, each to the path the workspace resolves for
                // its name.
                foreach (var scriptFile in command.Files)
                {
                    await SaveFileToDisk(workspace, scriptFile, cancellationToken);
                }

                // Example: Automatic with IsUsingDefaultAccount false takes the else branch and
                // runs as the configured custom user. CalvaDor, or any context while the default
                // account is configured, runs as the current process user and leaves RunAs unset.
                if (securityContext == SecurityContext.CalvaDor || builtInWorkerConfiguration.IsUsingDefaultAccount)
                {
                    taskLog.Verbose("Running this script in the CalvaDor security context (" + ProcessIdentity.CurrentUserName + ")");
                }
                else
                {
                    taskLog.Verbose("Running this script in the security context of a custom user account (" + builtInWorkerConfiguration.GetBuiltInWorkerUserDescription() + ")");
                    workspace.RunAs = builtInWorkerConfiguration.GetCredential();
                    // The custom account does not inherit the server's environment. It receives
                    // only the well-known variables copied from this process.
                    workspace.CustomEnvironmentVariables = GetNonEmptyEnvironmentVariables();
                }

                IShell shellToRunIn;
                // Windows with the opt-in set and pwsh found uses WindowsPowerShellCore. Windows
                // with the opt-in but no pwsh quietly falls back to PowerShell, as does Windows
                // without the opt-in; every other OS uses Bash.
                if (OperatingSystem.IsWindows())
                {
                    if (UsePSCoreOnWindows())
                    {
                        var pwshPath = WindowsPowerShellCore.LocatePwshExecutable(cancellationToken);
                        if (pwshPath != null)
                        {
                            shellToRunIn = new WindowsPowerShellCore(pwshPath);
                        }
                        else
                        {
                            shellToRunIn = new PowerShell();
                        }
                    }
                    else
                    {
                        shellToRunIn = new PowerShell();
                    }
                }
                else
                {
                    shellToRunIn = new Bash();
                }
                var runningscript = new RunningScript(shellToRunIn, workspace, localLog, logger, taskContext.TaskId);
                // Execute is synchronous, so artifact collection below starts only after the
                // script has finished and while the workspace still exists.
                runningscript.Execute(cancellationToken);
                // workspace.RunAs is null in the server's own context, which makes artifacts be
                // read directly; otherwise they are read as the same user that ran the script.
                await CollectArtifacts(filter.Artifacts, workspace.RunAs, taskLog, cancellationToken);

                // Combines the process exit code with everything the filter captured during the
                // run.
                return ScriptResult.FromScriptOutputFilter(runningscript.ExitCode, filter);
            }
            finally
            {
                workspace.Delete();
            }
        }

        async Task SaveFileToDisk(IScriptWorkspace workspace, ScriptFile scriptFile, CancellationToken cancellationToken)
        {
            // The file's contents are streamed from the command's data into the resolved workspace
            // path.
            await scriptFile.Contents.Receiver().SaveToAsync(workspace.ResolvePath(scriptFile.Name), cancellationToken);
        }

        /// <summary>
        /// Returns at once when the script reported no artifacts. Otherwise it logs who is
        /// collecting, builds a data stream for every artifact, then creates and saves the
        /// artifacts one at a time under the server task id and the log's correlation id.
        /// </summary>
        async Task CollectArtifacts(List<CollectedArtifact> artifacts, NetworkCredential runas, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (!artifacts.Any()) return;

            taskLog.Info(runas == null ? "Collecting artifacts" : "Collecting artifacts as user '" + (string.IsNullOrWhiteSpace(runas.Domain) ? runas.UserName : runas.Domain + "\\" + runas.UserName) + "'");

            // ToArray makes every file size be read before any artifact record is created. The
            // file contents themselves are read later, inside each DataStream's callback.
            var toBeCollected = artifacts.Select(a => GetArtifactDataStream(a, runas, taskLog)).ToArray();

            foreach (var artifactDataStream in toBeCollected)
            {
                var artifact = await artifactFactory.Create(taskContext.TaskId.ToServerTaskId(), artifactDataStream.Artifact.Name, taskLog.CorrelationId, cancellationToken);
                await artifactStore.Save(artifact, artifactDataStream.DataStream, cancellationToken);
            }
        }

        /// <summary>
        /// Pairs a reported artifact with the lazily reading stream that supplies its bytes.
        /// </summary>
        class ArtifactDataStream
        {
            public ArtifactDataStream(CollectedArtifact artifact, DataStream dataStream)
            {
                Artifact = artifact;
                DataStream = dataStream;
            }

            public CollectedArtifact Artifact { get; }
            public DataStream DataStream { get; }
        }

        /// <summary>
        /// The size is read by the server process itself, even when the contents will be read under
        /// impersonation.
        /// </summary>
        ArtifactDataStream GetArtifactDataStream(CollectedArtifact artifact, NetworkCredential runas, ITaskLog taskLog)
        {
            var fileSize = fileSystem.GetFileSize(artifact.Path);
            var dataStream = runas == null
                ? CreateDataStreamFromCollectedArtifact(artifact, taskLog, fileSize)
                : CreateDataStreamFromCollectedArtifactAs(artifact, runas, taskLog, fileSize);

            return new ArtifactDataStream(artifact, dataStream);
        }

        /// <summary>
        /// The file is opened only when the writer callback runs, with read sharing so that other
        /// readers are not blocked. Any failure is logged together with its exception and rethrown
        /// unchanged.
        /// </summary>
        static DataStream CreateDataStreamFromCollectedArtifact(CollectedArtifact artifact, ITaskLog taskLog, long fileSize)
        {
            return new DataStream(
                fileSize,
                async (writer, cancellationToken) =>
                {
                    taskLog.Verbose($"Collecting '{artifact.Path}'");
                    try
                    {
                        await using var stream = new FileStream(artifact.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        await stream.CopyToAsync(writer, cancellationToken);
                        await writer.FlushAsync(cancellationToken); // important or we lose bytes
                    }
                    catch (Exception e)
                    {
                        taskLog.Error(e, $"Failed to collect the artifact at '{artifact.Path}'");
                        throw;
                    }
                });
        }

        /// <summary>
        /// Like the direct reader, but the open and copy happen inside impersonation of runas. An
        /// access-denied error is logged with its message only and becomes a
        /// ControlledFailureException; any other error is logged with its exception and rethrown.
        /// </summary>
        static DataStream CreateDataStreamFromCollectedArtifactAs(CollectedArtifact artifact, NetworkCredential runas, ITaskLog taskLog, long fileSize)
        {
            return new DataStream(
                fileSize,
                async (writer, cancellationToken) =>
                {
                    taskLog.Verbose($"Collecting artifact '{artifact.Path}' as user '{(string.IsNullOrWhiteSpace(runas.Domain) ? runas.UserName : runas.Domain + "\\" + runas.UserName)}'");
                    try
                    {
                        await ThreadImpersonator.RunAsAsync(
                            async (ct) =>
                            {
                                await using var stream = new FileStream(artifact.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                                await stream.CopyToAsync(writer, ct);
                                await writer.FlushAsync(ct); // important or we lose bytes
                            },
                            runas,
                            cancellationToken
                        );
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        taskLog.Error($"Failed to collect the artifact at '{artifact.Path}'. {e.Message}");
                        throw new ControlledFailureException("Failed to collect artifact.", e);
                    }
                    catch (Exception e)
                    {
                        taskLog.Error(e, $"Failed to collect the artifact at '{artifact.Path}'");
                        throw;
                    }
                });
        }

        /// <summary>
        /// Copies only the current process variables whose names appear in the well-known list,
        /// matched case-insensitively. The key keeps this process's casing, and the entry is kept
        /// whatever its value.
        /// </summary>
        internal static Dictionary<string, string> GetNonEmptyEnvironmentVariables()
        {
            var environmentVariables = Environment.GetEnvironmentVariables().GetEnumerator();
            var nonEmptyEnvironmentVariables = new Dictionary<string, string>();
            while (environmentVariables.MoveNext())
            {
                string? key = environmentVariables.Key?.ToString();
                if (key is not null && EnvironmentVariables.AllWellKnownEnvironmentVariables.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    nonEmptyEnvironmentVariables.Add(key, environmentVariables.Value!.ToString()!);
                }
            }

            return nonEmptyEnvironmentVariables;
        }


        public class ThreadImpersonator
        {
            /// <summary>
            /// Proves the credential by performing an interactive logon and disposing the token at
            /// once. It throws PlatformNotSupportedException off Windows and, on Windows, the
            /// wrapped logon error from Win32Helper.
            /// </summary>
            public static void TestLogon(NetworkCredential runas)
            {
                if (!OperatingSystem.IsWindows())
                {
                    throw new PlatformNotSupportedException("Only supported on windows OS");
                }

                using var _ = AccessToken.Logon(runas.UserName, runas.Password, runas.Domain, AccessToken.LogonType.Interactive);
            }

            /// <summary>
            /// On Windows the action runs on the current thread under the account's token, and the
            /// token is disposed when the action returns or throws.
            /// </summary>
            public static void RunAs(Action action, NetworkCredential runas)
            {
                if (OperatingSystem.IsWindows())
                {
                    using var accessToken = AccessToken.Logon(runas.UserName, runas.Password, runas.Domain, AccessToken.LogonType.Interactive);
                    WindowsIdentity.RunImpersonated(accessToken.Handle, action);
                }
                else
                {
                    // Don't attempt impersonation on non Windows, in fact we can't.
                    action();
                }
            }

            /// <summary>
            /// The using declaration keeps the token alive until the awaited impersonated task has
            /// completed, so the action's asynchronous continuations never run with a disposed
            /// handle.
            /// </summary>
            public static async Task RunAsAsync(Func<CancellationToken, Task> action, NetworkCredential runas, CancellationToken cancellationToken)
            {
                if (OperatingSystem.IsWindows())
                {
                    using var accessToken = AccessToken.Logon(runas.UserName, runas.Password, runas.Domain, AccessToken.LogonType.Interactive);
                    await WindowsIdentity.RunImpersonatedAsync(accessToken.Handle, async () =>
                    {
                        await action(cancellationToken);
                    });
                }
                else
                {
                    // Don't attempt impersonation on non Windows, in fact we can't.
                    await action(cancellationToken);
                }
            }

            /// <summary>
            /// Holds the token handle produced by LogonUser and releases it on Dispose.
            /// </summary>
            [SupportedOSPlatform("Windows")]
            class AccessToken : IDisposable
            {
                public Microsoft.Win32.SafeHandles.SafeAccessTokenHandle Handle { get; }

                /// <summary>
                /// Passed to LogonUser unchanged as its logon type; every call in this file uses
                /// Interactive.
                /// </summary>
                public enum LogonType
                {
                    Interactive = 2,
                    Network = 3,
                    Batch = 4,
                    Service = 5,
                    Unlock = 7,
                    NetworkClearText = 8,
                    NewCredentials = 9
                }

                private enum LogonProvider
                {
                    Default = 0,
                    WinNT40 = 2,
                    WinNT50 = 3
                }

                /// <summary>
                /// SetLastError lets Win32Helper read the native error code through
                /// Marshal.GetLastWin32Error after a false return.
                /// </summary>
                [DllImport("advapi32.dll", SetLastError = true)]
                private static extern bool LogonUser(
                    string username,
                    string domain,
                    string password,
                    LogonType logonType,
                    LogonProvider logonProvider,
                    out SafeAccessTokenHandle hToken
                );

                AccessToken(string username, SafeAccessTokenHandle handle)
                {
                    Handle = handle;
                }

                /// <summary>
                /// The handle starts out invalid and is replaced through the out parameter. When
                /// logon fails, no AccessToken is created and the error surfaces from Win32Helper.
                /// </summary>
                public static AccessToken Logon(string username, string password, string domain = ".", LogonType logonType = LogonType.Network)
                {
                    var hToken = SafeAccessTokenHandle.InvalidHandle;
                    // On failure the exception message reads "Logon failed for the user 'name': "
                    // followed by the Windows error text.
                    Win32Helper.Invoke(() => LogonUser(username, domain, password, logonType, LogonProvider.Default, out hToken), $"Logon failed for the user '{username}'");
                    return new AccessToken(username, hToken);
                }

                public void Dispose()
                {
                    Handle?.Dispose();
                }
            }

            static class Win32Helper
            {
                /// <summary>
                /// A false result is turned into a Win32Exception carrying the last native error.
                /// That exception, or any Win32Exception thrown by the call itself, is rethrown as
                /// a plain Exception whose message is the failure description plus the Win32 text,
                /// keeping the original as the inner exception.
                /// </summary>
                public static void Invoke(Func<bool> nativeMethod, string failureDescription)
                {
                    try
                    {
                        var success = nativeMethod();
                        if (!success)
                        {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                    }
                    catch (Win32Exception on)
                    {
                        throw new Exception($"{failureDescription}: {on.Message}", on);
                    }
                }
            }
        }
    }
}
