/*
 * Builds one tool call through a fluent chain: ForTool starts every builder with the command and
 * its instance argument, Argument and Flag append parts in call order, and Build joins them with
 * single spaces. Argument values become invariant-culture text and are quoted by Quote, while
 * flags stay bare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Util
{
    /// <summary>
    /// Builds a call of one of the server's (or migrator's) commands for an instance:
    /// <c>tool command --instance "name" --argument "value" --flag</c>.
    /// </summary>
    public class CliBuilder
    {
        readonly string executable;
        readonly string command;
        /// <summary>
        /// Parts in the order added; the instance argument is first, since the constructor is
        /// private and every public entry point goes through ForTool.
        /// </summary>
        readonly List<string> arguments = new List<string>();

        CliBuilder(string executable, string command)
        {
            this.executable = executable;
            this.command = command;
        }

        public static CliBuilder ForTool(string executable, string command, string instanceName)
        {
            return new CliBuilder(executable, command).Argument("instance", instanceName);
        }

        public static CliBuilder StopService(string executable, string instanceName)
        {
            return ForTool(executable, "service", instanceName).Flag("stop");
        }

        public static CliBuilder StartService(string executable, string instanceName)
        {
            return ForTool(executable, "service", instanceName).Flag("start");
        }

        public static CliBuilder RestartService(string executable, string instanceName)
        {
            return ForTool(executable, "service", instanceName).Flag("stop").Flag("start");
        }

        public CliBuilder Argument(string name, object value)
        {
            // A null value gives an empty quoted argument, true gives "True", and a double 1.5
            // gives "1.5" even under a culture that writes 1,5.
            var text = value switch
            {
                null => string.Empty,
                bool b => b ? "True" : "False",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
            arguments.Add("--" + name + " " + Quote(text));
            return this;
        }

        public CliBuilder Flag(string name, bool isSet = true)
        {
            // Passing false leaves the builder unchanged, so a condition can be passed inline.
            if (isSet)
                arguments.Add("--" + name);
            return this;
        }

        public CommandLineInvocation Build()
        {
            // ForTool("x.exe", "service", "A").Flag("stop") gives x.exe with arguments: service
            // --instance "A" --stop.
            return new CommandLineInvocation(executable, string.Join(" ", new[] { command }.Concat(arguments)));
        }

        /// <summary>
        /// Wraps the value in double quotes; inner quotes and the backslashes before them are escaped
        /// the way the Windows command line reads them back.
        /// </summary>
        static string Quote(string value)
        {
            // Example: a\"b becomes a\\"b, then a\\\"b, which reads back as a\"b.
            var escaped = value.Replace("\\\"", "\\\\\"").Replace("\"", "\\\"");
            // A final backslash is doubled so it does not escape the closing quote: a\ becomes
            // "a\\".
            if (escaped.EndsWith("\\"))
                escaped += "\\";
            return "\"" + escaped + "\"";
        }
    }
}
