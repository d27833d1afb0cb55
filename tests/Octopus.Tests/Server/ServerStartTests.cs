using System.Reflection;

namespace Octopus.Tests.Server;

[Collection("Console")]
public class ServerStartTests
{
    static async Task<(int exitCode, string output)> Start(params string[] args)
    {
        var main = typeof(CalvaDor.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            var exitCode = await (Task<int>)main.Invoke(null, [args])!;
            return (exitCode, output.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }

    [Fact]
    public async Task Start_lists_the_commands_for_help_and_with_no_command_and_version_answers()
    {
        var help = await Start("help");
        Assert.Equal(0, help.exitCode);
        Assert.Contains("Where <command> is one of:", help.output);
        Assert.Contains("  run ", help.output);
        Assert.Contains("  version ", help.output);

        var none = await Start();
        Assert.Equal(2, none.exitCode);
        Assert.Contains("  list-instances ", none.output);

        var version = await Start("version");
        Assert.Equal(0, version.exitCode);
        Assert.Matches(@"^\d+\.\d+\.\d+", version.output);
    }
}
