/*
 * Checks the variable declarations the PowerShell and Bash bootstrappers emit, and one line of the
 * generated Bash cancel handling. Names and values are written as UTF-8 Base64, so quotes,
 * newlines and non-ASCII text survive; Base64 and Decode apply that encoding in each direction.
 */
using System.Text;
using System.Text.RegularExpressions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.Targets.Scripting.Bootstrappers;
using CalvaDor.Orchestration.Targets.Ssh;
using Octostache;

namespace Octopus.Tests.Server;

public class BootstrapperTests
{
    static string Base64(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    static string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

    [Fact]
    public void PowerShell_declares_one_switch_branch_a_variable_with_name_and_value_in_utf8_base64_and_a_null_value_as_null()
    {
        var variables = new VariableDictionary();
        variables.Set("Octopus.Machine.Name", "web \"01\"\nüñí");
        variables.Set("Unset", null);

        // Two variables give exactly two lines, each a switch branch keyed by the encoded name.
        var lines = PowerShellBootstrapper.DeclareVariables(variables).Split(Environment.NewLine);

        Assert.Equal(2, lines.Length);
        // Captures one branch's encoded name and value; the value is decoded by UTF8.GetString
        // over FromBase64String.
        var match = Regex.Match(lines[0], "^\t\t\"(?<name>[^\"]+)\" \\{ \\[System.Text.Encoding\\]::UTF8.GetString\\(\\[Convert\\]::FromBase64String\\(\"(?<value>[^\"]+)\"\\)\\) \\}$");
        Assert.True(match.Success, lines[0]);
        Assert.Equal("Octopus.Machine.Name", Decode(match.Groups["name"].Value));
        Assert.Equal("web \"01\"\nüñí", Decode(match.Groups["value"].Value));
        // A null value becomes $null rather than an encoded empty string.
        Assert.Equal($"\t\t\"{Base64("Unset")}\" {{ $null }}", lines[1]);
    }

    [Fact]
    public void Bash_declares_one_case_branch_a_variable_ending_in_double_semicolons_with_unix_newlines()
    {
        var variables = new VariableDictionary();
        variables.Set("Octopus.Machine.Name", "web 'A'");
        variables.Set("Second", "2");

        var declarations = BashBootstrapper.DeclareVariables(variables);

        // Declarations are joined with Environment.NewLine, while each branch uses "\n" inside and
        // ends with ";;\n", so the last one has no trailing Environment.NewLine.
        Assert.StartsWith(
            $"\t\"{Base64("Octopus.Machine.Name")}\")\n\t\tdecode_servicemessagevalue \"{Base64("web 'A'")}\"\n\t\t;;\n" + Environment.NewLine,
            declarations);
        Assert.EndsWith($"\t\"{Base64("Second")}\")\n\t\tdecode_servicemessagevalue \"{Base64("2")}\"\n\t\t;;\n", declarations);
        // Once the joining Environment.NewLine is removed, no carriage return remains, so branch
        // bodies keep Unix newlines on every platform.
        Assert.DoesNotContain("\r", declarations.Replace(Environment.NewLine, ""));
    }

    [Fact]
    public void Bash_cancel_without_setsid_kills_the_calamari_process_itself_as_no_process_group_was_started()
    {
        var calamari = new CalamariPackageVersion(new CalamariPackage(CalamariFlavours.CalamariStandard, "Calamari.linux-x64", "Calamari"), "1.0.0");

        // ForToolExecution returns one script per syntax, and the Bash one is taken; with
        // SupportsSetSid false, cancelling kills the stored process id directly.
        var script = new BashBootstrapperScriptGenerator(Substitute.For<IBashPaths>(), "linux-x64", Substitute.For<IToolExtractionStrategy>())
            .ForToolExecution(calamari, null, "run-script", Array.Empty<Argument>(), [], null, null, new ExecutionTargetDetails { SupportsSetSid = false }, null)[Octopus.Variables.ScriptSyntax.Bash];

        Assert.Contains("    kill $CALAMARI_PID\n", script);
    }
}
