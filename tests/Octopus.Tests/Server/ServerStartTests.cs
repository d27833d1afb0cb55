/*
 * Runs the server's non-public static Main in-process through reflection, with console output and
 * error captured, and checks exit codes and text. The cases are help, no command, version, a
 * mistake a command reports itself, and a command that keeps its logging off the console.
 * InstanceConfig gives each test a fresh temp instance whose config sits inside its home, so that
 * instance's log file can be read afterwards.
 */
using System.Reflection;

namespace Octopus.Tests.Server;

[Collection("Console")]
public class ServerStartTests
{
    /// <summary>
    /// Main is awaited as a Task&lt;int&gt;. The original writers are put back in finally even when
    /// Main throws, so later tests in the "Console" collection do not write into these
    /// StringWriters.
    /// </summary>
    static async Task<(int exitCode, string output, string error)> Start(params string[] args)
    {
        var main = typeof(CalvaDor.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var (previous, previousError) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // The arguments are wrapped in an object array so the string array is passed as Main's
            // single parameter.
            var exitCode = await (Task<int>)main.Invoke(null, [args])!;
            return (exitCode, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(previous);
            Console.SetError(previousError);
        }
    }

    /// <summary>An instance's configuration file (home beside it), named with --config.</summary>
    static string InstanceConfig()
    {
        var home = Directory.CreateTempSubdirectory("calvador-instance-").FullName;
        var config = Path.Combine(home, "Server.config");
        File.WriteAllText(config, $"<octopus-settings><set key=\"Octopus.Home\">{home}</set></octopus-settings>");
        return config;
    }

    [Fact]
    public async Task Start_lists_the_commands_for_help_and_with_no_command_and_version_answers()
    {
        var help = await Start("help");
        Assert.Equal(0, help.exitCode);
        Assert.Contains("Where <command> is one of:", help.output);
        Assert.Contains("  run ", help.output);
        Assert.Contains("  version ", help.output);

        // With no command the command list is still printed, but the exit code is 2 rather than
        // help's 0.
        var none = await Start();
        Assert.Equal(2, none.exitCode);
        Assert.Contains("  list-instances ", none.output);

        var version = await Start("version");
        Assert.Equal(0, version.exitCode);
        // Only a leading three-part numeric version is required, so suffixes after it are allowed.
        Assert.Matches(@"^\d+\.\d+\.\d+", version.output);
    }

    [Fact]
    public async Task A_mistake_the_command_checks_for_reaches_the_console_and_the_instance_log()
    {
        var config = InstanceConfig();

        var result = await Start("new-certificate", "--config", config);

        Assert.Equal(1, result.exitCode);
        Assert.Contains("--export-pfx must be supplied if replace is not specified", result.error);
        // The log path follows from the config's location: a config at <home>/Server.config logs
        // to <home>/Logs/Server.txt.
        var log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(config)!, "Logs", "Server.txt"));
        Assert.Contains("FATAL --export-pfx must be supplied", log);
    }

    [Fact]
    public async Task A_command_that_suppresses_console_logging_writes_only_its_error_to_the_console()
    {
        // A connection string with an unrecognised keyword makes the command fail with exit code
        // 1.
        var result = await Start("database-upgrade-status", "--config", InstanceConfig(), "--connectionString", "NotAKeyword=1");

        Assert.Equal(1, result.exitCode);
        Assert.Contains("The provided connection string is not valid", result.error);
        Assert.DoesNotContain("BraleLor: Server", result.output);
    }
}
