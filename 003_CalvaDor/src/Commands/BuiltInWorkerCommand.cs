/*
 * Configures which Windows account the built-in worker uses to run scripts, and then tests that
 * configuration. The option callbacks registered in the constructor only record flags and values.
 * Start checks for Windows and hands off to StartWindows, which requires elevation, may clear the
 * stored settings, then either creates local accounts automatically or applies the given username,
 * password and domain, calling VoteForRestart after each change. When a custom account ends up in
 * use, TestConfiguration logs on, impersonates and launches processes as that account, building a
 * step-by-step log. WindowsUserPrincipal creates or refreshes local machine accounts and their
 * group memberships for the auto-configure path.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Security;
using Octopus.Diagnostics;
using static CalvaDor.Orchestration.Targets.Scripting.LocalScriptRunner;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Commands
{
    public class BuiltInWorkerCommand : AbstractStandardCommand
    {
        /// <summary>
        /// Resolved on first use of .Value, which happens in StartWindows after the elevation
        /// check. Lazy keeps that one instance, so later reads in the same run, such as
        /// CustomAccountDomain at the domain step, see values written earlier.
        /// </summary>
        readonly Lazy<IWritableBuiltInWorkerConfiguration> config;
        readonly IWindowsLocalAdminRightsChecker localAdminRightsChecker;
        /// <summary>
        /// These flags and values are filled in by the option callbacks during argument parsing,
        /// before Start runs. Each set* flag only records that its option was passed, so an option
        /// given with an empty value still counts as set.
        /// </summary>
        bool autoConfigure;
        bool reset;

        bool setUsername;
        string username;
        bool setPassword;
        string password;
        bool setDomain;
        string domain;

        public BuiltInWorkerCommand(
            IApplicationInstanceSelector instanceSelector,
            Lazy<IWritableBuiltInWorkerConfiguration> config,
            IWindowsLocalAdminRightsChecker localAdminRightsChecker,
            ILogger logger,
            ILogFileOnlyLogger logFileOnlyLogger)
            : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.config = config;
            this.localAdminRightsChecker = localAdminRightsChecker;
            Options.Add(
                "auto-configure",
                "Automatically configure accounts on the local machine with the correct privileges, and set up the built-in worker to use the down-level account.",
                v => autoConfigure = true);
            Options.Add(
                "reset",
                "Reset the built-in worker configuration to its factory default, which is to execute scripts using the same account as the CalvaDor itself.",
                v => reset = true);
            Options.Add(
                "username=|user=",
                "The username for a user account the built-in worker should use when executing custom scripts, like 'octopus-worker' or 'welledor-worker@mycomany.com'. Default is to use the same user account as the CalvaDor itself.",
                v =>
                {
                    setUsername = true;
                    username = v;
                });
            Options.Add("password=", "The password for the custom account.", v =>
            {
                setPassword = true;
                password = v;
            }, false, true);
            Options.Add(
                "domain=",
                "The domain for the custom account. This works best when the user account is defined in a different Active Directory domain where cross-domain trusts are involved. Set this if using a domain account like 'mycompany.com\\octopus-worker', otherwise leave it blank to use an account on the local machine, or when using 'welledor-worker@mycompany.com' (UPN) format.",
                v =>
                {
                    setDomain = true;
                    domain = v;
                });
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            // The base start runs before the platform check, and this runtime check is what allows
            // the Windows-only StartWindows to be called.
            await base.Start(commandRuntime, cancellationToken);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) == false)
                throw new ControlledFailureException("The BuiltInWorkerCommand is only available on Windows.");
            StartWindows();
        }

        [SupportedOSPlatform("Windows")]
        void StartWindows()
        {
            // Elevation is checked before anything is read or changed, so a non-elevated run stops
            // before touching the configuration or any local account.
            localAdminRightsChecker.AssertIsRunningElevated("This command requires elevation.");

            // Reset runs before the other settings. For example, "--reset --username x" first
            // clears everything and then stores only x, and with --auto-configure the cleared
            // settings are replaced by the generated account.
            if (reset)
            {
                Logger.Information("Resetting the built-in worker configuration to its factory default.");
                config.Value.Clear();
                VoteForRestart();
            }

            if (autoConfigure)
            {
                // Auto-configure supplies its own username, password and domain, so combining it
                // with any explicit account option is rejected before any account is created.
                if (setUsername || setPassword || setDomain)
                    throw new ControlledFailureException("Please use the --auto-configure flag on its own, without any other settings.");

                AutoConfigure(config.Value, instanceSelector);
                VoteForRestart();
            }
            else
            {
                // A blank or whitespace username skips the parsing and service check below, but
                // the username step further down still stores it.
                if (setUsername && !string.IsNullOrWhiteSpace(username))
                {
                    // Names ending in "$" are rejected here, for example "corp\\gmsa-worker$".
                    if (username.EndsWith("$"))
                        throw new ControlledFailureException("The built-in worker cannot be launched using a Managed Service Account. Please create a domain or machine user account for the built-in worker.");

                    if (username.Contains("\\"))
                    {
                        // Only the first backslash splits: "corp\\worker" gives domain "corp" and
                        // username "worker", while "corp\\a\\b" gives "corp" and "a\\b". The
                        // username field is overwritten with the bare name, so it is stored
                        // without the prefix.
                        var split = username.Split(new[] { '\\' }, 2);
                        var usernameDomain = split[0];
                        username = split[1];

                        if (setDomain)
                        {
                            // This comparison is ordinal and case-sensitive, so "CORP\\worker"
                            // together with --domain corp is rejected, just like a truly different
                            // domain.
                            if (usernameDomain != domain)
                                throw new ControlledFailureException("You have provided a username that contains the domain (i.e. domainname\\username) as well as passing a domain via the --domain argument. The domain/machine prefix is not required on the --username argument.");
                        }
                        else
                        {
                            // A "." prefix or this machine's name in any case marks a local
                            // account and leaves the domain unset; on machine BUILD01,
                            // "build01\\worker" stores just "worker". Any other prefix becomes the
                            // domain, as if --domain had been passed.
                            if (usernameDomain != "." && !string.Equals(usernameDomain, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                            {
                                domain = usernameDomain;
                                setDomain = true;
                            }
                        }
                    }

                    // The service account check runs only for a new non-blank username, after any
                    // domain prefix has been split off.
                    ValidateWindowsServiceUserAccount();
                }

                // Each setting is written independently, so a run that passes only --password
                // changes the password and leaves the stored username and domain as they were.
                if (setUsername)
                {
                    Logger.Information("Setting the custom account username to {Username}", username);
                    config.Value.SetCustomAccountUserName(username);
                    VoteForRestart();
                }

                if (setPassword)
                {
                    Logger.Information("Setting the custom account password to something secret");
                    config.Value.SetCustomAccountPassword(password);
                    VoteForRestart();
                }

                // The domain is written when --domain is passed or taken from the username. A new
                // username without a domain clears a stored domain (a local or UPN account); a run
                // that sets no username, such as a new password only, keeps it.
                if (setDomain || (setUsername && !string.IsNullOrEmpty(config.Value.CustomAccountDomain)))
                {
                    // In the clearing case described above, domain was never assigned, so null is
                    // written and nothing is logged.
                    if (setDomain)
                        Logger.Information("Setting the custom account domain to {Domain}", domain);
                    config.Value.SetCustomAccountDomain(domain);
                    VoteForRestart();
                }
            }

            // This is logged on every path, including a run with no options, which just reports
            // the current setting.
            Logger.Information("The built-in worker is now configured to execute scripts as {Username}.", config.Value.GetBuiltInWorkerUserDescription());

            // The test is skipped for the default account, so a reset on its own ends after the
            // message above.
            if (config.Value.IsUsingCustomAccount)
            {
                Logger.Information("Testing the built-in worker configuration.");
                // A failed test is only logged as a warning: the saved configuration stays in
                // place and the command does not throw.
                if (TestConfiguration(config.Value, Logger, out var log))
                {
                    Logger.Information("Built-in worker: SUCCESS");
                    Logger.Information("{BuiltInWorkerTestLog}", log);
                    Logger.Information("NOTE: This test succeeded when starting from the user account {WindowsUsername}. If the CalvaDor usually runs as a different user account these results may vary. The same test will be run each time the CalvaDor starts to be certain the built-in worker is configured correctly.", WindowsIdentity.GetCurrent().Name);
                }
                else
                {
                    Logger.Warning("Built-in worker: FAILED. These detailed test logs should help figure out what is going wrong, and how to fix the problem.");
                    Logger.Warning("{BuiltInWorkerTestLog}", log);
                }
            }
        }

        /// <summary>
        /// Sets up two local accounts: an administrator account that the service runs as, and a
        /// plain Users account for scripts. Each run generates new passwords for both inside
        /// WindowsUserPrincipal, which is why the service is reconfigured through sc.exe with the
        /// new password in the same run and the worker credentials are stored again. The NT account
        /// names come from translating each account's SID, so they carry the machine prefix.
        /// </summary>
        [SupportedOSPlatform("Windows")]
        void AutoConfigure(IWritableBuiltInWorkerConfiguration config, IApplicationInstanceSelector instanceSelector)
        {
            Logger.Information("Creating a user account on the local machine called {Username} and adding it to the 'BUILTIN\\Administrators' group.", "CalvaDor");
            // Each EnsureIsMemberOfGroup returns the same principal, so the calls chain, and the
            // account is added only where it is not already a member.
            var calvaDorUser = new WindowsUserPrincipal("CalvaDor").EnsureIsMemberOfGroup("Users").EnsureIsMemberOfGroup("Administrators");

            Logger.Information("Granting the {PrivilegeName} privilege to the {WindowsUsername} user account.", "SeServiceLogonRight", calvaDorUser.NTAccountName);
            // Grants the right Windows requires for an account to log on as a service, before the
            // service is pointed at this account.
            LsaUtility.SetRight(calvaDorUser.NTAccountName, "SeServiceLogonRight");

            // The service name is built from the application and instance names, so each instance
            // reconfigures only its own service.
            var windowsServiceName = ServiceName.GetWindowsServiceName(instanceSelector.ApplicationName, instanceSelector.Current.InstanceName);
            Logger.Information("Configuring the {WindowsService} Windows Service to start as the {WindowsUsername} user account.", windowsServiceName, calvaDorUser.NTAccountName);
            // sc.exe receives the account name and the freshly generated password as arguments.
            // Its output lines go to the logger at verbose, information or error level.
            SilentProcessRunner.ExecuteCommand(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sc.exe"),
                $"config \"{windowsServiceName}\" obj= \"{calvaDorUser.NTAccountName}\" password= \"{calvaDorUser.Password}\"",
                Environment.CurrentDirectory,
                debug => Logger.Verbose("{ProcessDebug}", debug),
                info => Logger.Information("{ProcessInfo}", info), error => Logger.Error("{ProcessError}", error));

            Logger.Information("Creating a down-level user account on the local machine called {OctopusWorkerUsername} for the built-in worker.", "OctopusWorker");
            // Only Users membership is ensured for the worker account, so it does not get the
            // service account's administrator rights.
            var octopusWorkerUser = new WindowsUserPrincipal("OctopusWorker").EnsureIsMemberOfGroup("Users");
            // UserName is the part after the machine prefix, and the empty domain stores the
            // account as a local one.
            config.SetCustomAccountUserName(octopusWorkerUser.UserName);
            config.SetCustomAccountPassword(octopusWorkerUser.Password);
            config.SetCustomAccountDomain(string.Empty);
        }

        /// <summary>
        /// Stops the command when the CalvaDor service is set to run as LocalSystem. The WMI object
        /// path is built from the service name, Get loads its properties, and startname holds the
        /// logon account. The ControlledFailureException thrown inside the try is not a
        /// ManagementException, so it passes through the catch. WMI errors, whether from a missing
        /// service or anything else, are only logged, and the command carries on.
        /// </summary>
        [SupportedOSPlatform("Windows")]
        void ValidateWindowsServiceUserAccount()
        {
            // Looks up the CalvaDor service name for the current instance through WMI.
            string windowsServiceName = ServiceName.GetWindowsServiceName(ApplicationName.CalvaDor, instanceSelector.Current.InstanceName);
            using (var wmiService = new ManagementObject("Win32_Service.Name='" + windowsServiceName + "'"))
                try
                {
                    wmiService.Get();
                    var startname = wmiService["startname"].ToString();
                    if (string.Equals(startname, "LocalSystem", StringComparison.OrdinalIgnoreCase))
                        throw new ControlledFailureException("The CalvaDor Windows Service is configured to launch as the '" + startname + "' account which cannot impersonate other user accounts. Please create a domain or local machine user account, make it a member of the 'BUILTIN\\Administrators' group, then configure your CalvaDor Windows Service to run as that account.");
                }
                catch (ManagementException mex)
                {
                    // NotFound means no service with that name exists, such as when CalvaDor runs
                    // as a console process; this is logged and is not fatal.
                    if (mex.ErrorCode == ManagementStatus.NotFound)
                        Logger.Information(mex, "The CalvaDor is not installed as a Windows Service called {WindowsServiceName}, so we cannot validate its user account is correct for launching the built-in worker as a different user account. Going to assume it is configured correctly.", windowsServiceName);
                    else
                        Logger.Information(mex, "We were not able to validate the user account the CalvaDor Windows Service runs as. Assuming it is configured correctly.");
                }
        }

        /// <summary>
        /// Runs four checks in order against the stored custom account: logon with the credentials,
        /// thread impersonation, launching processes as the account, and reading back what those
        /// processes wrote. It stops at the first failure. It returns true with an empty log when
        /// no custom account is used, true with the step log on success, and false with the step
        /// log plus advice on failure. Exceptions raised inside the steps are caught and turned
        /// into log text.
        /// </summary>
        [SupportedOSPlatform("Windows")]
        internal static bool TestConfiguration(IBuiltInWorkerConfiguration config, ILogger logger, out string testLog)
        {
            testLog = string.Empty;

            if (!config.IsUsingCustomAccount)
                return true;

            // The header and both account names are written first, so they appear in the log
            // whether the test passes or fails.
            var log = new StringBuilder("The success of this configuration depends on both the source and target user accounts.");

            log.AppendLine();
            log.AppendLine($"Current User: {WindowsIdentity.GetCurrent().Name}");
            log.AppendLine($"Target User: {config.GetFormattedUsername()}");
            log.AppendLine();
            log.AppendLine();

            // A new GUID per call names the test file Octopus-<suffix>.txt, so repeated runs write
            // different files.
            var testFileSuffix = Guid.NewGuid().ToString("N");

            var credentials = new NetworkCredential(config.CustomAccountUserName, config.CustomAccountPassword, config.CustomAccountDomain);

            // Each step appends "Step n: ..." without a newline and later "PASSED". When a step
            // throws, the outer catch appends "FAILED" to that same unfinished line, so the log
            // shows which step broke.
            var step = 0;
            var success = true;
            try
            {
                step++;
                log.Append($"Step {step}: Testing credentials... ");
                try
                {
                    ThreadImpersonator.TestLogon(credentials);
                    log.AppendLine("PASSED");
                }
                catch (Exception ex)
                {
                    // The original error is kept as the inner exception of this explanatory one.
                    throw new Exception("We couldn't get an impersonation token for that user with those credentials. This can happen if the credentials are incorrect, or if the source user account doesn't have the required privileges to obtain an impersonation token for the other user.", ex);
                }

                step++;
                log.Append($"Step {step}: Testing thread impersonation... ");
                ThreadImpersonator.RunAs(() =>
                {
                    var identity = WindowsIdentity.GetCurrent().Name;
                    // The identity name is compared by its last backslash segment, ignoring case;
                    // for example "BUILD01\\OctopusWorker" matches a stored "octopusworker".
                    if (string.Equals(identity.Split('\\').Last(), config.CustomAccountUserName, StringComparison.OrdinalIgnoreCase))
                        log.AppendLine("PASSED");
                    else
                        throw new Exception($"Expected the thread to run as '{config.GetFormattedUsername()}' but it ran as '{identity}'");
                }, credentials);

                step++;
                log.Append($"Step {step}: Testing process impersonation... ");
                // Set by the first process's output callback. If that process prints nothing, it
                // stays null, reading it in the last step throws, and the test is reported as
                // failed.
                string testFilePath = null;
                try
                {
                    // The first command only prints the path. %localappdata% is expanded inside
                    // the process started with the credentials, and the GUID suffix arrives
                    // through the extra environment variable. If several lines are printed, the
                    // last one is kept.
                    SilentProcessRunner.ExecuteCommand(
                        "cmd.exe",
                        "/C echo %localappdata%\\Octopus-%octopus-custom-variable%.txt",
                        ".",
                        debug => logger.Verbose("{ProcessDebug}", debug),
                        info => testFilePath = info,
                        error => logger.Error("{ProcessError}", error),
                        credentials,
                        new Dictionary<string, string> { { "octopus-custom-variable", testFileSuffix } });

                    // The second command writes the quoted %username% of the launched process into
                    // the same file name, using the same suffix so both commands resolve an
                    // identical path.
                    SilentProcessRunner.ExecuteCommand(
                        "cmd.exe",
                        "/C echo \"%username%\" > %localappdata%\\Octopus-%octopus-custom-variable%.txt",
                        ".",
                        debug => logger.Verbose("{ProcessDebug}", debug),
                        info => logger.Verbose("{ProcessInfo}", info),
                        error => logger.Error("{ProcessError}", error),
                        credentials,
                        new Dictionary<string, string> { { "octopus-custom-variable", testFileSuffix } });

                    log.AppendLine("PASSED");
                }
                catch (Exception ex)
                {
                    throw new Exception("The process didn't launch correctly or had a problem running the test script.", ex);
                }

                step++;
                log.Append($"Step {step}: Check the process impersonation worked as expected... ");
                // The file is read back while running with the same credentials and is deleted
                // only when the check passes, so a failed run leaves it in place.
                ThreadImpersonator.RunAs(() =>
                {
                    var content = File.ReadAllText(testFilePath);
                    if (string.Equals(content.Split('\\').Last(), content, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(testFilePath);
                        log.AppendLine("PASSED");
                    }
                    else
                        throw new Exception($"Expected the impersonated process to run as '{config.GetFormattedUsername()}' but it ran as '{content}'");
                }, credentials);
            }
            catch (Exception ex)
            {
                // Reaching here means a step failed. The formatted exception goes into the
                // returned log, while the full exception with stack trace goes only to the verbose
                // logger.
                success = false;
                log.AppendLine("FAILED");
                log.AppendLine(ex.PrettyPrint(false));
                logger.Verbose(ex, "Built-in worker test failed. Here is the detailed exception with its stack trace.");
            }

            if (success)
            {
                testLog = log.ToString();
                return true;
            }

            // Advice is added only on failure: a hint when running as LocalSystem, another when
            // the current user is not in the Administrators role, then general guidance and the
            // reset command.
            log.AppendLine();
            if (WindowsIdentity.GetCurrent().User.IsWellKnown(WellKnownSidType.LocalSystemSid))
            {
                log.AppendLine();
                log.AppendLine("The launching user account is the 'NT AUTHORITY\\SYSTEM' account. Please create a domain or local machine user account and make it a member of the 'BUILTIN\\Administrators' group, then configure your CalvaDor to run as that account.");
            }

            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
            {
                log.AppendLine();
                log.AppendLine($"The user account '{WindowsIdentity.GetCurrent().Name}' is not a member of the 'BUILTIN\\Administrators' group. This group has the required privileges to launch the built-in worker as a custom user account. Please make sure the CalvaDor runs as a user which is a member of this group.");
            }

            log.AppendLine();
            log.AppendLine("If the CalvaDor usually runs as a different user account, try testing from a command-line interface running as that user account instead. The same test will be run each time the CalvaDor starts to be certain the built-in worker is configured correctly.");

            log.AppendLine();
            log.AppendLine("If you cannot fix the problem, you can execute 'CalvaDor.exe builtin-worker --reset' to reset the configuration to its factory default settings.");

            testLog = log.ToString();
            return false;
        }

        /// <summary>
        /// Creates or refreshes a local machine account with the given name on construction and
        /// exposes its identity and the new password. Both branches set a freshly generated
        /// password, so credentials stored earlier for that account stop matching once this runs.
        /// </summary>
        [SupportedOSPlatform("Windows")]
        public class WindowsUserPrincipal
        {
            public WindowsUserPrincipal(string username)
            {
                var password = PasswordGenerator.Generate(16, 4);

                using (var pc = new PrincipalContext(ContextType.Machine))
                {
                    UserPrincipal user = null;
                    try
                    {
                        user = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, username);
                        if (user != null)
                        {
                            // The user exists, so update it
                            //Update the user's password, we'll just generate a new one each time the command is run
                            user.SetPassword(password);
                            user.Save();
                        }
                        else
                        {
                            // A missing account is created with the given name and the generated
                            // password, then saved.
                            user = new UserPrincipal(pc);
                            user.Name = username;
                            user.SetPassword(password);
                            user.Save();
                        }

                        // These values are copied out before the principal is disposed in finally,
                        // so later members work only from the SID and these strings.
                        SamAccountName = user.SamAccountName;
                        Sid = user.Sid;
                        Password = password;
                    }
                    finally
                    {
                        // Disposes the principal whether saving succeeded or threw; the
                        // null-conditional covers a lookup that failed before assignment.
                        user?.Dispose();
                    }
                }
            }

            public SecurityIdentifier Sid { get; }
            /// <summary>
            /// Translated from the SID on every access, in "MACHINE\\name" form. DomainName and
            /// UserName split it at the first backslash, so "BUILD01\\OctopusWorker" gives
            /// "BUILD01" and "OctopusWorker".
            /// </summary>
            public string NTAccountName => Sid.Translate(typeof(NTAccount)).ToString();
            public string DomainName => NTAccountName.Split(new[] { '\\' }, 2)[0];
            public string UserName => NTAccountName.Split(new[] { '\\' }, 2)[1];
            public string SamAccountName { get; }
            public string Password { get; }

            /// <summary>
            /// Looks the user up again by SID and the group by SAM account name in a fresh machine
            /// context, and throws when either is missing. The member is added and saved only when
            /// absent, so repeated runs change nothing, and the method returns this for chaining.
            /// </summary>
            public WindowsUserPrincipal EnsureIsMemberOfGroup(string groupName)
            {
                using (var pc = new PrincipalContext(ContextType.Machine))
                using (var user = UserPrincipal.FindByIdentity(pc, IdentityType.Sid, Sid.Value))
                {
                    if (user == null)
                        throw new Exception("Couldn't find a user account for " + UserName + " by the SID " + Sid.Value);

                    using (var group = GroupPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, groupName))
                    {
                        if (group == null)
                            throw new Exception("Couldn't find a group with the name " + groupName);

                        if (group.Members.Contains(user) == false)
                        {
                            group.Members.Add(user);
                            group.Save();
                        }
                    }
                }

                return this;
            }

            public NetworkCredential GetCredential()
            {
                // Built from the translated name parts, so for these local accounts the domain is
                // the machine name.
                return new(UserName, Password, DomainName);
            }

            public override string ToString()
            {
                return NTAccountName;
            }
        }
    }
}
