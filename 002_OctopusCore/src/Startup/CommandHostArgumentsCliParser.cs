/*
 * Splits host-level switches off a command line: the console switch, "noninteractive" and
 * "monitorMutex" are each captured into an out parameter, and the arguments that the option set
 * returns from its parse are handed back for further command handling.
 */
using System.Linq;
using Octopus.Shared.Startup;
using Octopus.Shared.Internals.Options;

namespace Octopus.Core.Startup;

static class CommandHostArgumentsCliParser
{
    public static string[] Parse(string[] commandLineArguments, out bool forceConsoleHost, out bool  forceNoninteractiveHost, out string monitorMutexHost)
    {
        var forceConsole = false;
        var options = new OptionSet();
        options = ConsoleHost.AddConsoleSwitch(options, v =>
        {
            forceConsole = true;
        });

        string? monitorMutex = null;
        var forceNoninteractive = false;
        options.Add("noninteractive", v => { forceNoninteractive = true; });
        // Each callback overwrites the captured local, so a repeated switch leaves only its last
        // value.
        options.Add("monitorMutex=", v => { monitorMutex = v; });

        var parsedArgs = options.Parse(commandLineArguments);
        var otherOptions = parsedArgs.ToArray();
        // The out parameters are set only after Parse returns, so the option callbacks above write
        // to locals and not to the out parameters.
        forceConsoleHost = forceConsole;
        monitorMutexHost = monitorMutex;
        forceNoninteractiveHost = forceNoninteractive;
        return otherOptions;
    }
}
