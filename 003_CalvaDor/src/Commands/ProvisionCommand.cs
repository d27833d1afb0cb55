/*
 * Runs a chain of other commands in one process, with each sub-command introduced by a ">"
 * argument. Its own options are parsed first, and ParseSubCommands splits the rest into command
 * names and argument arrays. Each command is then looked up and started in order with the shared
 * runtime, common options and cancellation token. Unknown commands are logged and skipped, and
 * commands that wait for the user are refused. A supplied instance name is appended to every
 * sub-command's arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Startup;
using Serilog;

namespace CalvaDor.Commands
{
    public class ProvisionCommand : AbstractCommand
    {
        private readonly ICommandLocator commandLocator;
        /// <summary>
        /// Empty means no --instance was given, and then nothing is appended to the sub-command
        /// arguments.
        /// </summary>
        protected string InstanceName { get; set; } = "";

        public ProvisionCommand(ILogger logger, ILogFileOnlyLogger logFileOnlyLogger, ICommandLocator commandLocator) : base(logFileOnlyLogger)
        {
            this.commandLocator = commandLocator;
            Logger = logger;
            Options.Add("instance=", "Name of the instance to use", i => InstanceName = i);
        }

        protected ILogger Logger { get; }

        protected override Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            // This command is entered only through StartWithUnparsedArguments, so this override
            // exists just to throw.
            throw new UnreachableException($"{nameof(Start)}(ICommandRuntime, CancellationToken) should never be called for {nameof(ProvisionCommand)}");
        }

        protected override async Task StartWithUnparsedArguments(string[] commandLineArguments, ICommandRuntime commandRuntime, OptionSet commonOptions, CancellationToken cancellationToken)
        {
            // Parse returns the arguments it did not recognise, which hold the ">"-delimited
            // sub-command list.
            var remainingArgs = Options.Parse(commandLineArguments);

            var commands = ParseSubCommands(remainingArgs);
            foreach (var (commandName, commandArgs) in commands)
            {
                var command = commandLocator.Find(commandName);
                if (command == null)
                {
                    Logger.Warning("Could not find command {CommandName}; skipping it and its arguments {CommandArgs}", commandName, commandArgs);
                    continue;
                }
                // A command that waits for the user would block the rest of the sequence. The
                // whole provision therefore fails here instead of skipping it.
                if (command.Value.ShouldWaitForUserToExit)
                {
                    throw new ControlledFailureException(
                        $"The command {commandName} can't be run as part of the provision command because it waits for user input before exiting.");
                }

                var cmdArgs = commandArgs;

                // Pass the instance name on to the sub-command when one was given
                if (!string.IsNullOrWhiteSpace(InstanceName))
                    cmdArgs = commandArgs.Concat(["--instance", InstanceName]).ToArray();

                // Sub-commands run one after another. An exception from one stops any that follow.
                await command.Value.Start(cmdArgs, commandRuntime, commonOptions, cancellationToken);
            }
        }

        /// <summary>
        /// Splits on "&gt;" tokens. For example, ["x", "&gt;", "Path", "--a", "1", "&gt;", "run"]
        /// gives ("path", ["--a", "1"]) and ("run", []). Tokens before the first "&gt;" are
        /// dropped, names are lowercased, null tokens become empty strings, and empty input gives
        /// an empty list.
        /// </summary>
        public static List<(string commandName, string[] commandArgs)> ParseSubCommands(IEnumerable<string> commandLineArguments)
        {
            var commands = new List<(string commandName, string[] commandArgs)>();
            string? currentCommandName = null;
            var currentCommandArgs = new List<string>();

            var state = ParseState.LookingForFirstCommandDelimiter;

            foreach (var arg in commandLineArguments)
            {
                var currentArg = arg ?? string.Empty;

                switch (state)
                {
                    case ParseState.LookingForFirstCommandDelimiter:
                        if (currentArg == ">")
                        {
                            state = ParseState.NextArgIsCommand;
                        }
                        break;
                    // Whatever follows a ">" becomes the name, even another ">", which would
                    // produce a command named ">".
                    case ParseState.NextArgIsCommand:
                        // Flushes the previous command before the new one starts collecting
                        // arguments.
                        if (currentCommandName is not null)
                            commands.Add((currentCommandName, currentCommandArgs.ToArray()));

                        state = ParseState.WithinCommand;
                        currentCommandName = currentArg.ToLowerInvariant();
                        currentCommandArgs = [];
                        break;
                    case ParseState.WithinCommand:
                        if (currentArg == ">")
                        {
                            state = ParseState.NextArgIsCommand;
                        }
                        else
                        {
                            currentCommandArgs.Add(currentArg);
                        }
                        break;
                    default:
                        throw new UnreachableException($"Unexpected state {state}");
                }
            }

            // The last command has no following delimiter to flush it, so it is added here. A
            // trailing ">" with nothing after it adds no extra entry.
            if (currentCommandName is not null)
                commands.Add((currentCommandName, currentCommandArgs.ToArray()));


            return commands;
        }

        enum ParseState
        {
            LookingForFirstCommandDelimiter,
            NextArgIsCommand,
            WithinCommand,
        }
    }
}
