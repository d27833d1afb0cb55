/*
 * Starts a command-line program and runs one command: it cleans the file system, hooks
 * process-wide exception handlers, parses common options and the instance to load, builds an
 * Autofac container, resolves the command and picks a host to run it in. Run buffers the cleanup's
 * log events in memory and replays them, then hands BuildContainer and a callback to the static
 * ExecuteProgram. That callback stores the container, root scope and command in fields so that
 * Shutdown can later stop the command and dispose both scopes. Failures are turned into exit codes
 * by HandleException overloads, each picked by the catch clause's exception type.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Octopus.Core.Modules;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Infrastructure.Logging;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;
using Serilog.Core;

namespace Octopus.Core.Startup
{
    /// <summary>
    /// Subclasses supply the application name and register their services; the base class owns
    /// startup order, host choice, exit codes and shutdown.
    /// </summary>
    public abstract class CalvaDorProgram
    {
        /// <summary>
        /// Holds the values passed to the constructor; they are used for the host's display name
        /// and for the diagnostics lines written to the log file.
        /// </summary>
        public record ApplicationInformation(
            string DisplayName, 
            string Version, 
            string InformationalVersion, 
            string[] EnvironmentInformation);

        readonly CalvaDorProgram.ApplicationInformation applicationInformation;
        /// <summary>
        /// True when the first argument is a bare "help" or any argument is "--help", in either
        /// case compared without regard to case.
        /// </summary>
        protected readonly bool IsHelpBeingExecuted;
        protected abstract ApplicationName ApplicationName { get; }

        /// <summary>
        /// These four fields are set only inside the callback that ExecuteProgram runs, so they
        /// stay null if startup fails earlier; Shutdown checks the scopes for null for this reason.
        /// </summary>
        private ILifetimeScope container;
        private ILifetimeScope rootLifetimeScope;
        private ICommand? runningCommand;
        private string[] originalCommandLineArguments;
        /// <summary>
        /// Called by BuildContainer on a fresh builder before Build, so everything registered here
        /// is in the container that ExecuteProgram resolves from.
        /// </summary>
        protected abstract void RegisterApplicationServices(ContainerBuilder containerBuilder, StartUpInstanceRequest startupRequest);
        /// <summary>
        /// Delegates to the full constructor, passing the global Serilog logger tagged with this
        /// class as its SourceContext.
        /// </summary>
        protected CalvaDorProgram(string displayName,
            string version, 
            string informationalVersion, 
            string[] environmentInformation,
            string[] commandLineArguments)
            : this(displayName, version, informationalVersion, environmentInformation, commandLineArguments,
                Serilog.Log.Logger.ForContext("SourceContext", typeof(CalvaDorProgram).FullName))
        {
        }

        /// <summary>
        /// Entered by Shutdown to let only one caller run the teardown.
        /// </summary>
        readonly object singleShutdownLock = new();
        
        protected CalvaDorProgram(
            string displayName, 
            string version, 
            string informationalVersion, 
            string[] environmentInformation,
            string[] commandLineArguments,
            ILogger logger)
        {
            originalCommandLineArguments = commandLineArguments;
            applicationInformation = new CalvaDorProgram.ApplicationInformation(
                displayName, 
                version,
                informationalVersion,
                environmentInformation);
            Logger = logger;
            // Maps the name "SHA256" to the SHA256 type in CryptoConfig, so creating an algorithm
            // by that name resolves to it.
            CryptoConfig.AddAlgorithm(typeof(SHA256), "SHA256");
            // Example: {"HELP"} and {"deploy", "--Help"} both give true, but {"deploy", "help"}
            // gives false, because a bare "help" only counts as the first argument.
            IsHelpBeingExecuted = string.Equals(commandLineArguments.FirstOrDefault(), "help", StringComparison.OrdinalIgnoreCase) ||
                                  commandLineArguments.Any(x => string.Equals(x, "--help", StringComparison.OrdinalIgnoreCase));
        }

        protected ILogger Logger { get; }

        /// <summary>
        /// Subclasses read this to decide whether extension loading is reported on the console; by
        /// default it stays quiet while help is shown.
        /// </summary>
        protected virtual bool LogExtensionLoadToConsole => !IsHelpBeingExecuted; 

        /// <summary>
        /// The "nologo" switch is accepted and ignored, and "noconsolelogging" switches console
        /// logging off for the whole process. "help" passes its value to onHelpOption, which
        /// ExecuteProgram uses to record that help was asked for.
        /// </summary>
        public static OptionSet BuildCommonOptions(Action<string> onHelpOption)
        {
            var commonOptions = new OptionSet();

            commonOptions.Add("nologo", "DEPRECATED: Don't print title or version information. This switch is no longer required, but we want to leave it around so automation scripts don't break.", _ => {}, true, false);
            commonOptions.Add("noconsolelogging", "DEPRECATED: Don't log informational messages to the console (stdout) - errors are still logged to stderr. This switch has been deprecated since it is no longer required. We want to leave it around so automation scripts don't break.", _ => DisableConsoleLogging(), true, false);
            commonOptions.Add<string>("help", "Show detailed help for this command", onHelpOption);
            return commonOptions;
        }

        /// <summary>
        /// Returns the exit code and the exception, if any, from ExecuteProgram; onShutdown runs
        /// after Shutdown, and also after an unhandled AppDomain exception has been logged.
        /// </summary>
        public virtual async Task<(int exitCode, Exception exception)> Run(Action onShutdown = null)
        {
            using var startupActivity = ActivitySources.Startup.StartActivity("Start program", ActivityKind.Internal);

            // Cleanup logs to a separate in-memory logger; its events are written to Logger only
            // after that logger is disposed and cleanup has succeeded.
            var eventLogger = new LoggerConfiguration()
                .WriteTo.InMemory(out var events)
                .CreateLogger();
            // The exception is held so that the in-memory logger is disposed first;
            // ExceptionDispatchInfo then rethrows it with its original stack trace. On failure the
            // buffered events are not replayed.
            Exception? cleanFileSystemException = null;
            try
            {
                CleanFileSystem(eventLogger);
            }
            catch (Exception cleanAttemptException)
            {
                cleanFileSystemException = cleanAttemptException;
            }
            await eventLogger.DisposeAsync();
            if (cleanFileSystemException != null)
                ExceptionDispatchInfo.Capture(cleanFileSystemException).Throw();

            foreach (var logEvent in events)
            {
                Logger.Write(logEvent);
            }

            // Unobserved task exceptions are logged as warnings and marked observed, so they are
            // not escalated by the runtime.
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Logger.Warning(args.Exception.UnpackFromContainers(), "Unhandled task exception occurred: {Message}",
                    args.Exception);
                args.SetObserved();
            };
            
            // The handler logs the exception and then calls onShutdown.
            UnhandledExceptionEventHandler logUnhandledException = UnhandledExceptionLogger(onShutdown);
            AppDomain.CurrentDomain.UnhandledException += logUnhandledException;
            
            var result = await ExecuteProgram(
                    originalCommandLineArguments,
                    applicationInformation,
                    Logger,
                    BuildContainer,
                    async (container, rootLifetimeScope, commandHost, command, commandLineArguments, commonOptions) =>
                    {
                        // These assignments let Shutdown, which can run from Ctrl+C or process
                        // exit, reach the running command and the scopes.
                        this.container = container;
                        this.rootLifetimeScope = rootLifetimeScope;
                        runningCommand = command;
                        startupActivity?.SetTag("command.type.name", command.GetType().Name);

                        // Ends the startup span and clears Activity.Current only if it still
                        // points at that span, then tears down and finally runs the caller's
                        // onShutdown.
                        Func<Task> shutdown = async () =>
                        {
                            startupActivity?.Stop();
                            if (Activity.Current == startupActivity)
                                Activity.Current = null;
                            await Shutdown();
                            onShutdown?.Invoke();
                        };

                        await RunHost(commandHost, async (commandRuntime) =>
                        {
                            try
                            {
                                await command.Start(commandLineArguments, commandRuntime, commonOptions, CancellationToken.None);
                            }
                            finally
                            {
                                // The finally ends the startup span when Start returns or throws,
                                // so waiting for the user to exit is not counted as startup.
                                startupActivity?.Stop();
                                if (Activity.Current == startupActivity)
                                    Activity.Current = null;
                            }
                            if (command.ShouldWaitForUserToExit)
                                commandHost.WaitForUserToExit();
                        }, shutdown);
                    });
            // A nonzero exit with a debugger attached breaks into it before returning.
            if (result.Item1 != 0 && Debugger.IsAttached) 
                Debugger.Break();
            
            return result;
        }

        /// <summary>
        /// Steps run in a fixed order: check temp folder, parse common options, pick the instance,
        /// build the container, activate flagged components, resolve the command, start file
        /// logging, parse host switches, choose a host, run. Any exception ends the sequence and
        /// becomes an exit code.
        /// </summary>
        public static async Task<(int, Exception)> ExecuteProgram(
            string[] commandLineArguments,
            ApplicationInformation applicationInformation,
            ILogger logger,
            Func<StartUpInstanceRequest, ILifetimeScope> buildContainer,
            Func<ILifetimeScope, ILifetimeScope, ICommandHost?, ICommand?, string[], OptionSet, Task> runCommand
        )
        {
            Exception exceptionForTestingPurposes = null;
            ICommandHost host = null;
            int exit;
            try
            {
                // Run first, so a missing or read-only temp folder fails with a
                // ControlledFailureException and exit code 1 before anything else is built.
                EnsureTempPathIsWriteable();
                logger.Verbose("Processing common command-line options");
                var helpSwitchProvidedInCommandArguments = false;
                var commonOptions = BuildCommonOptions(_ => { helpSwitchProvidedInCommandArguments = true; });
                // Parse returns the arguments the common options did not consume, so later steps
                // never see "help", "nologo" or "noconsolelogging".
                commandLineArguments = commonOptions.Parse(commandLineArguments).ToArray();
                var instance = TryLoadInstanceNameFromCommandLineArguments(commandLineArguments);

                // Written before file logging starts; it is written again below once the log
                // initializer has redirected output.
                WriteDiagnosticsInfoToLogFile(instance, applicationInformation);
                
                logger.Verbose("Creating and configuring the Autofac container.");

                ILifetimeScope container;
                ILifetimeScope rootLifetimeScope;
                using(var startupActivity = ActivitySources.Startup.StartActivity("Creating Autofac container", ActivityKind.Internal))
                {
                    container = buildContainer.Invoke(instance);
                    rootLifetimeScope = container.BeginRootLifetimeScope();

                    // Iterate over the autoactivate registrations and create them
                    foreach (var autoActivateRegistration in rootLifetimeScope.ComponentRegistry
                                 .Registrations
                                 .Where(r => r.Metadata.TryGetValue("octopus.AutoActivate", out var candidateVal) && candidateVal is true))
                    {
                        var service = autoActivateRegistration.Services.FirstOrDefault();
                        if (service != null)
                        {
                            if (service is TypedService typedService)
                                rootLifetimeScope.Resolve(typedService.ServiceType);
                            else
                                throw new Exception($"Unsupported service type {service.GetType()}");
                        }
                    }
                }

                var locator = rootLifetimeScope.Resolve<ICommandLocator>();
                // Rewrites the arguments: the command name is dropped only when that command
                // itself will run.
                commandLineArguments = TryResolveCommand(locator, commandLineArguments, helpSwitchProvidedInCommandArguments, out var commandFromCommandLine, out var responsibleCommand);

                // Log files and telemetry start only for commands that need an application
                // instance and only when the selector can load the current one.
                if (responsibleCommand.RequiresApplicationInstance && rootLifetimeScope.Resolve<IApplicationInstanceSelector>().CanLoadCurrentInstance())
                {
                    // Start logging to log files/telemetry/etc.
                    rootLifetimeScope.Resolve<LogInitializer>().Start();

                    // re-log diagnostics info with logging now redirected to log file
                    WriteDiagnosticsInfoToLogFile(instance, applicationInformation);
                }

                if (responsibleCommand.SuppressConsoleLogging)
                    DisableConsoleLogging();

                // Removes the host switches from the arguments and reports them through the out
                // values.
                commandLineArguments = CommandHostArgumentsCliParser.Parse(commandLineArguments, out var forceConsoleHost,
                    out var forceNoninteractiveHost, out var monitorMutex);

                var consoleWriter = rootLifetimeScope.Resolve<IConsoleWriter>();
                host = SelectMostAppropriateHost(responsibleCommand, consoleWriter, forceConsoleHost,
                    forceNoninteractiveHost, monitorMutex, applicationInformation, logger);

                await runCommand(container, rootLifetimeScope, host, responsibleCommand, commandLineArguments, commonOptions);

                // No command on the command line means help ran in its place, giving exit code 2
                // even though help succeeded.
                exit = commandFromCommandLine == null ? 2 : 0;
            }
            catch (DependencyResolutionException ex) when (ex.InnerException is ControlledFailureException inner)
            {
                // Overloads are chosen by the catch variable's static type:
                // ControlledFailureException gives 1, UnknownCommandException 2, SecurityException
                // 42, ReflectionTypeLoadException 43, and anything else goes through the general
                // overload and gives 100.
                exceptionForTestingPurposes = ex;
                exit = HandleException(inner, logger);
            }
            catch (UnknownCommandException ex)
            {
                exceptionForTestingPurposes = ex;
                exit = HandleException(ex, logger);
            }
            catch (ControlledFailureException ex)
            {
                exceptionForTestingPurposes = ex;
                exit = HandleException(ex, logger);
            }
            catch (SecurityException ex)
            {
                exceptionForTestingPurposes = ex;
                exit = HandleException(ex, logger);
            }
            catch (ReflectionTypeLoadException ex)
            {
                exceptionForTestingPurposes = ex;
                exit = HandleException(ex, logger);
            }
            catch (Exception ex)
            {
                exceptionForTestingPurposes = ex;
                exit = HandleException(ex, logger);
            }

            // host is still null if the failure came before host selection, so OnExit is only
            // called on a host that was chosen.
            host?.OnExit(exit);

            return (exit, exceptionForTestingPurposes);
        }

        /// <summary>
        /// Both handlers block their event thread with Wait until the host has stopped and the
        /// shutdown delegate has finished, so teardown completes before Ctrl+C handling or process
        /// exit returns.
        /// </summary>
        async Task RunHost(ICommandHost host, Func<ICommandRuntime,Task> runCommand, Func<Task> shutdown)
        {
            Console.CancelKeyPress += (_, e) =>
            {
                Logger.Information("CancelKeyPress signal received: {SpecialKey}", e.SpecialKey);
                host.Stop(shutdown).Wait();
            };

            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                Logger.Information("AppDomain process exiting");
                host.Stop(shutdown).Wait();
            };

            // The host is passed to runCommand as its ICommandRuntime.
            await host.Run(() => runCommand(host), shutdown);
        }
        
        /// <summary>
        /// Unwraps container exceptions first. A mapped exception prints its error message, help
        /// text and help link; its full details go to the console only when the mapping asks for
        /// it, and otherwise only to the log file. Every path returns 100.
        /// </summary>
        static int HandleException(Exception ex, ILogger logger)
        {
            var unpacked = ex.UnpackFromContainers();

            if (ExceptionKnowledgeBase.Instance.TryMap(unpacked, out var info))
            {
                if (info.LogUnderlyingExceptionToConsole)
                    logger.Fatal(unpacked, unpacked.Message);
                else
                    LogFileOnlyLogger.Current.Fatal(unpacked.PrettyPrint());

                logger.Error(info.ErrorMessage);
                if (info.HelpText == null &&
                    info.HelpLink == null)
                    return 100;

                if (info.HelpText != null)
                    logger.Error(info.HelpText);
                if (info.HelpLink != null)
                    logger.Error("See: {HelpLink}", info.HelpLink);
            }
            else
            {
                logger.Fatal(unpacked, unpacked.Message);
            }

            return 100;
        }

        /// <summary>
        /// Logs the exception, then each non-null loader exception, plus the fusion log of any
        /// FileNotFoundException that has one; returns 43 whether or not there were loader
        /// exceptions.
        /// </summary>
        static int HandleException(ReflectionTypeLoadException ex, ILogger logger)
        {
            logger.Fatal(ex, ex.Message);
            if (ex.LoaderExceptions.Length == 0)
                return 43;

            foreach (var e in ex.LoaderExceptions)
            {
                if (e != null)
                    logger.Error(e, e.Message);

                if (e is FileNotFoundException exception && !string.IsNullOrEmpty(exception.FusionLog))
                    logger.Error("Fusion log: {FusionLog}", exception.FusionLog);
            }

            return 43;
        }

        static int HandleException(SecurityException ex, ILogger logger)
        {
            logger.Fatal(ex,
                "A security exception was encountered. Please try re-running the command as an Administrator from an elevated command prompt.");
            
            return 42;
        }

        /// <summary>
        /// Only the message is logged, with no stack trace; 2 matches the code used when no command
        /// was given.
        /// </summary>
        static int HandleException(UnknownCommandException ex, ILogger logger)
        {
            logger.Error(ex.Message);
            return 2;
        }

        /// <summary>
        /// Logs just the message at Fatal level, without a stack trace, and returns 1.
        /// </summary>
        static int HandleException(ControlledFailureException ex, ILogger logger)
        {
            logger.Fatal(ex.Message);
            return 1;
        }

        /// <summary>
        /// Runs the cleaner with a fixed resource name under its own tracing span; exceptions are
        /// not caught here but passed to Run.
        /// </summary>
        static void CleanFileSystem(ILogger logger)
        {
          using var clean = ActivitySources.Startup.StartActivity("CalvaDorProgram.CleanFileSystem", ActivityKind.Internal);
          
          var cleaner = new FileSystemCleaner(new OctopusPhysicalFileSystem(), logger.ForContext<FileSystemCleaner>());
          cleaner.Clean("Octopus.Shared.Startup.PathsToDeleteOnStartup.core.txt");
        }
        
        /// <summary>
        /// The instance name shown is "Default" unless the request is a registry request with a
        /// non-blank name. Example: path "C:\app\Calva.exe" logs "Calva" on Windows, while
        /// "/opt/app/calva" logs "calva" elsewhere. Each environment item goes on its own line,
        /// indented by two spaces.
        /// </summary>
        static void WriteDiagnosticsInfoToLogFile(StartUpInstanceRequest startupRequest, CalvaDorProgram.ApplicationInformation applicationInformation)
        {
            var registryAppRequest = (startupRequest as StartUpRegistryInstanceRequest);

            // Throws if the entry assembly or its process path is unavailable, which stops startup
            // with exit code 100.
            if (Assembly.GetEntryAssembly()?.FullProcessPath() is not { } path)
            {
                throw new Exception("Could not get path of the entry assembly");
            }

            var processName = OperatingSystem.IsWindows()
                ? Path.GetFileNameWithoutExtension(path)
                : Path.GetFileName(path);

            var log = LogFileOnlyLogger.Current;

            log.Information($"{processName} version {applicationInformation.Version} ({applicationInformation.InformationalVersion}) instance {(string.IsNullOrWhiteSpace(registryAppRequest?.InstanceName) ? "Default" : registryAppRequest!.InstanceName)}");
            log.Information("Environment Information:" + Environment.NewLine +
                            "  " + string.Join(Environment.NewLine + "  ", applicationInformation.EnvironmentInformation));
        }

        static void DisableConsoleLogging()
        {
            LoggingConsoleConfiguration.DisableConsoleLogging();
        }

        /// <summary>
        /// Order of precedence: an instance name, then a config file, then, only in the Development
        /// environment, the debug-instance environment variable, and otherwise a dynamic request.
        /// Example: when both an instance name and a config file are given, the registry request
        /// wins.
        /// </summary>
        static StartUpInstanceRequest TryLoadInstanceNameFromCommandLineArguments(IEnumerable<string> commandLineArguments)
        {
            var instanceName = string.Empty;
            var configFile = string.Empty;
            var basicOptions = new OptionSet();
            // Only the instance options are read here; other arguments are left for the command to
            // parse.
            AbstractStandardCommand.AddInstanceOption(basicOptions, v => instanceName = v, v => configFile = v).Parse(commandLineArguments);

            if (!string.IsNullOrWhiteSpace(instanceName))
            {
                return new StartUpRegistryInstanceRequest(instanceName);
            }
            if (!string.IsNullOrWhiteSpace(configFile))
            {
                return new StartUpConfigFileInstanceRequest(configFile);
            }

            // if we're in dev mode and not told to use an instance name, let's see if there is an env variable we can read
            if (string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase))
            {
                instanceName = Environment.GetEnvironmentVariable("_OCTOPUS_DEBUG_INSTANCE");

                if (!string.IsNullOrEmpty(instanceName))
                {
                    return new StartUpRegistryInstanceRequest(instanceName);
                }
            }

            return new StartUpDynamicInstanceRequest();
        }

        /// <summary>
        /// ExceptionObject need not be an Exception, so other values are logged as a plain value.
        /// Any failure while logging or flushing is logged once more, and a failure of that is
        /// swallowed, so the handler itself never throws.
        /// </summary>
        UnhandledExceptionEventHandler UnhandledExceptionLogger(Action flushAndCloseLogger)
        {
            return (_, args) =>
            {
                try
                {
                    if (Debugger.IsAttached)
                        Debugger.Break();

                    if (args.ExceptionObject is Exception exception)
                    {
                        Logger.Fatal(exception, "Unhandled AppDomain exception occurred: {Message}", exception.Message);
                    }
                    else
                    {
                        Logger.Fatal("Unhandled AppDomain exception occurred: {Error}", args.ExceptionObject);
                    }

                    flushAndCloseLogger?.Invoke();
                }
                catch (Exception ex)
                {
                    try
                    {
                        Logger.Fatal(ex, "Exception logging unhandled exception.");
                    }
                    catch
                    {
                    }
                }
            };
        }

        /// <summary>
        /// Probes write access by creating and deleting an empty file named with a 32-hex-digit
        /// GUID, with the "N" format having no hyphens; any failure becomes a
        /// ControlledFailureException.
        /// </summary>
        static void EnsureTempPathIsWriteable()
        {
            var tempPath = Path.GetTempPath();
            if (!Directory.Exists(tempPath))
                throw new ControlledFailureException(
                    $"The temp folder '{tempPath}' does not exist. Ensure the user '{Environment.UserName}' has a valid temp folder.");

            try
            {
                var f = Path.Combine(tempPath, Guid.NewGuid().ToString("N"));
                File.WriteAllText(f, "");
                File.Delete(f);
            }
            catch
            {
                throw new ControlledFailureException(
                    $"Could not write to temp folder '{tempPath}'. Ensure the user '{Environment.UserName}' can write to the temp forlder.");
            }
        }

        /// <summary>
        /// Order: a mutex name picks MutexHost; the noninteractive switch picks NoninteractiveHost,
        /// only if the command accepts a console switch; a command that cannot run as a service
        /// gets a console host; the console switch gets one if the command supports it; then a
        /// Windows service host if the parent is the service manager; otherwise a console host.
        /// Example: a service-capable command with no switches, started by services.exe, gets
        /// WindowsServiceHost.
        /// </summary>
        static ICommandHost SelectMostAppropriateHost(ICommand command, IConsoleWriter consoleWriter, bool forceConsoleHost, bool forceNoninteractiveHost, string monitorMutexHost, CalvaDorProgram.ApplicationInformation applicationInformation, ILogger logger)
        {
            logger.Debug("Selecting the most appropriate host");

            var commandSupportsAConsoleSwitch = ConsoleHost.HasConsoleSwitch(command.Options);

            if (!string.IsNullOrEmpty(monitorMutexHost))
            {
                logger.Verbose("The --monitorMutex switch was provided for a supported command.");
                return new MutexHost(monitorMutexHost, consoleWriter, logger);
            }
            if (forceNoninteractiveHost && commandSupportsAConsoleSwitch)
            {
                logger.Verbose("The --noninteractive switch was provided for a supported command.");
                return new NoninteractiveHost(consoleWriter);
            }
            if (!command.CanRunAsService)
            {
                logger.Verbose("The " + command.GetType().Name + " must run interactively; using a console host.");
                return new ConsoleHost(consoleWriter, logger.ForContext<ConsoleHost>(), applicationInformation.DisplayName);
            }
            if (forceConsoleHost && commandSupportsAConsoleSwitch)
            {
                logger.Verbose("The {ConsoleSwitch} switch was provided for a supported command, must run interactively; using a console host.", ConsoleHost.ConsoleSwitchExample);
                return new ConsoleHost(consoleWriter, logger.ForContext<ConsoleHost>(), applicationInformation.DisplayName);
            }
            if (OperatingSystem.IsWindows() && IsRunningAsAWindowsService(logger))
            {
                logger.Verbose("The program is not running interactively; using a Windows Service host.");
                return new WindowsServiceHost(consoleWriter, logger.ForContext<WindowsServiceHost>());
            }

            logger.Verbose("The program is running interactively; using a console host.");
            return new ConsoleHost(consoleWriter, logger.ForContext<ConsoleHost>(), applicationInformation.DisplayName);
        }

        /// <summary>
        /// Takes a process snapshot and walks it to find this process's entry and its parent ID;
        /// the loop ends as soon as a nonzero parent ID is found. True only when the parent's name
        /// is "services", compared case-insensitively.
        /// </summary>
        [SupportedOSPlatform("Windows")]
        static bool IsRunningAsAWindowsService(ILogger logger)
        {
            try
            {
                var p = Process.GetCurrentProcess();
                var pa = 0;

                var snapshotHandle = Kernel32.CreateToolhelp32Snapshot(Kernel32.TH32CS_SNAPPROCESS, 0);
                if (snapshotHandle == IntPtr.Zero) return false;

                // dwSize must hold the struct's marshaled size before Process32First reads it, as
                // the Toolhelp API requires.
                var processInformation = new Kernel32.PROCESSENTRY32
                {
                    dwSize =
                        (uint)Marshal.SizeOf(typeof(Kernel32.PROCESSENTRY32))
                };

                if (!Kernel32.Process32First(snapshotHandle, ref processInformation)) return false;

                do
                {
                    if (p.Id == processInformation.th32ProcessID) pa = (int)processInformation.th32ParentProcessID;
                } while (pa == 0 && Kernel32.Process32Next(snapshotHandle, ref processInformation));

                // Still zero here when this process's entry was not found or its parent ID is
                // zero.
                if (pa <= 0) return false;

                var parentProcess = Process.GetProcessById(pa);
                return parentProcess.ProcessName.ToLower() == "services";
            }
            catch (Exception ex)
            {
                // Any failure, such as a parent that has already exited, is logged verbosely and
                // treated as not running under the service manager.
                logger.Verbose(ex,
                    "Could not determine whether the parent process was the service host, assuming it isn't.");
                return false;
            }
        }

        /// <summary>
        /// Three outcomes. Example: {} finds no command, so help runs, commandFromCommandLine is
        /// null and the arguments stay unchanged. {"deploy", "--x"} with the help switch runs help
        /// with deploy as commandFromCommandLine and unchanged arguments. Without the switch,
        /// deploy runs with {"--x"}.
        /// </summary>
        static string[] TryResolveCommand(ICommandLocator commandLocator, string[] commandLineArguments, bool showHelpForCommand, out ICommand commandFromCommandLine, out ICommand responsibleCommand)
        {
            using var startupActivity = ActivitySources.Startup.StartActivity("Resolving command", ActivityKind.Internal);
            // If they typed a command, but it doesn't exist there was probably a typo
            // e.g. "CalvaDor deploy-release1 --blah". Autofac would see this as 
            // newCommandLineArguments = {"deploy-release1", "--blah"}, and would end up
            // returning the 'server' command.

            var commandName = ParseCommandName(commandLineArguments);
            var lazyResult = String.IsNullOrWhiteSpace(commandName) ? null : commandLocator.Find(commandName);

            if (lazyResult == null)
            {
                commandFromCommandLine = null;
                // Help is looked up by name and must be registered; otherwise startup fails with
                // exit code 100.
                responsibleCommand = (commandLocator.Find("help")
                                   ?? throw new Exception("Help command not found"))
                    .Value;
                return commandLineArguments;
            }

            if (showHelpForCommand)
            {
                commandFromCommandLine = lazyResult.Value;
                responsibleCommand = (commandLocator.Find("help")
                                      ?? throw new Exception("Help command not found"))
                    .Value;

                return commandLineArguments;
            }

            commandFromCommandLine = lazyResult.Value;
            responsibleCommand = lazyResult.Value;

            return commandLineArguments.Skip(1).ToArray();
        }

        /// <summary>
        /// Registers provenance for this instance after the subclass's services, then builds;
        /// ExecuteProgram begins the root lifetime scope on the result.
        /// </summary>
        protected virtual ILifetimeScope BuildContainer(StartUpInstanceRequest startupRequest)
        {
            var builder = new ContainerBuilder();
            RegisterApplicationServices(builder, startupRequest);
            builder.RegisterProvenance(this);  
            var container = builder.Build();
            return container;
        }

        /// <summary>
        /// Lower-cases the first argument and strips all leading dashes and slashes. Example:
        /// "--Help" gives "help" and "/Run" gives "run"; no arguments gives an empty string.
        /// </summary>
        static string ParseCommandName(string[] args)
        {
            return (args.FirstOrDefault() ?? string.Empty).ToLowerInvariant().TrimStart('-', '/');
        }

        async Task Shutdown()
        {
            // The monitor is entered and not exited here, so once one shutdown has started,
            // callers on other threads return at once.
            if (!Monitor.TryEnter(singleShutdownLock))
                return;

            using var activity = ActivitySources.Commands.StartActivity("CalvaDorProgram.Shutdown");
            
            // If we are currently in a command, notify it to shut down
            if (runningCommand != null)
            {
                Logger.Debug("Sending stop signal to current command");
                // The command is told to stop before the scopes it depends on are disposed.
                runningCommand.Stop();
            }

            Logger.Debug("Disposing of the container");
            using (ActivitySources.Commands.StartActivity("Disposing Autofac container"))
            {
                // The root scope is disposed before the container it was begun from.
                if (rootLifetimeScope != null)
                    await rootLifetimeScope.DisposeAsync();
                if (container != null)
                    await container.DisposeAsync();
            }
        }

        /// <summary>
        /// Windows Toolhelp declarations used only by IsRunningAsAWindowsService to find the parent
        /// process.
        /// </summary>
        static class Kernel32
        {
            /// <summary>
            /// The snapshot flag that asks CreateToolhelp32Snapshot for the list of processes.
            /// </summary>
            public static readonly uint TH32CS_SNAPPROCESS = 0x00000002;

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

            [DllImport("kernel32.dll")]
            public static extern bool Process32First(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

            [DllImport("kernel32.dll")]
            public static extern bool Process32Next(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

            //https://docs.microsoft.com/en-us/windows/win32/api/tlhelp32/ns-tlhelp32-processentry32
            [StructLayout(LayoutKind.Sequential)]
            public struct PROCESSENTRY32
            {
                /// <summary>
                /// Size of the struct in bytes; the caller sets it before the first Process32First
                /// call.
                /// </summary>
                public uint dwSize;
                public uint cntUsage;
                public uint th32ProcessID;
                public IntPtr th32DefaultHeapID;
                public uint th32ModuleID;
                public uint cntThreads;
                /// <summary>
                /// ID of the process that created this one; IsRunningAsAWindowsService looks up
                /// this process by it.
                /// </summary>
                public uint th32ParentProcessID;
                public int pcPriClassBase;
                public uint dwFlags;
                /// <summary>
                /// Marshaled as a fixed-size inline character buffer, matching the native struct
                /// layout.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
                public string szExeFile;
            }
        }
    }
}
