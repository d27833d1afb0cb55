/*
 * Drives ArgoCDActionCommandBuilderFactory.CreateArgoCommandBuilder through a stubbed action
 * context and command builder. Context stubs the variables the factory reads and returns the
 * shared builder from the command call. It also uses Arg.Do to copy the data file bytes and the
 * password argument into fields, so a test can decrypt exactly what was sent. The tests cover
 * which applications are sent, how the create-pull-request variable is set, and that custom
 * properties are required.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;
using Newtonsoft.Json;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using Octopus.Shared.Security;

namespace Octopus.Tests.Server;

public class ArgoCDCommandBuilderTests
{
    /// <summary>
    /// Only the stale flag varies between applications, and stale ones are what the factory leaves
    /// out.
    /// </summary>
    static ArgoCDApplication App(string name, bool stale) =>
        new(name, name, [new Uri("https://git.example.com/" + name + ".git")], new ArgoCDGatewayId("ArgoCDGateways-1"), new KubernetesNamespace("argocd"), "", "docker.io", stale, 1);

    readonly ICalamariCommandBuilder builder = Substitute.For<ICalamariCommandBuilder>();
    readonly ITaskLog taskLog = Substitute.For<ITaskLog>();
    /// <summary>
    /// Set by the Arg.Do callbacks when the factory calls WithDataFile and the password
    /// WithArgument; they stay null if those calls never happen.
    /// </summary>
    byte[]? dataFile;
    string? password;

    IActionHandlerContext Context(string commitMethod, string[] pullRequestEnvironments, string? parentEnvironmentId, ActionCustomProperties? customProperties)
    {
        var variables = Substitute.For<IActionAndTargetScopedVariables>();
        variables.Get("Octopus.Action.ArgoCD.Git.CommitMethod", Arg.Any<string?>()).Returns(commitMethod);
        variables.Get("Octopus.Environment.ParentEnvironmentId", Arg.Any<string?>()).Returns(parentEnvironmentId);
        // This catch-all returns an empty list for any key; the more specific stub below is set
        // later, so it wins for the pull request environments key.
        variables.GetStrings(Arg.Any<string>(), Arg.Any<char[]>()).Returns(new List<string>());
        variables.GetStrings("Octopus.Action.ArgoCD.PullRequest.Environments", Arg.Any<char[]>()).Returns(pullRequestEnvironments.ToList());
        var context = Substitute.For<IActionHandlerContext>();
        context.Variables.Returns(variables);
        context.EnvironmentId.Returns("Environments-1");
        context.CustomProperties.Returns(customProperties);
        context.CalamariCommand(CalamariFlavours.CalamariStandard, "update-argo-cd-app-images").Returns(builder);
        // Every builder method returns the same builder, so the factory's fluent chain keeps
        // working.
        builder.WithVariable(Arg.Any<string>(), Arg.Any<string>(), Arg.Any<bool>()).Returns(builder);
        builder.WithDataFile(Arg.Do<byte[]>(bytes => dataFile = bytes), Arg.Any<string?>()).Returns(builder);
        builder.WithArgument(Arg.Any<string>(), Arg.Any<string>()).Returns(builder);
        // Set after the general WithArgument stub, so only the customPropertiesPassword value is
        // captured.
        builder.WithArgument("customPropertiesPassword", Arg.Do<string>(value => password = value)).Returns(builder);
        return context;
    }

    [Fact]
    public void The_argo_command_sends_only_fresh_applications_encrypted_with_a_masked_per_command_password_and_warns_about_stale_ones()
    {
        var properties = new ArgoCDActionCustomProperties { Applications = [App("web", stale: false), App("old", stale: true)] };

        var result = new ArgoCDActionCommandBuilderFactory().CreateArgoCommandBuilder("update-argo-cd-app-images", Context("PullRequest", [], null, properties), taskLog);

        Assert.Same(builder, result);
        // The stale application is removed from the passed properties object itself, and its name
        // is logged as a warning.
        Assert.Equal(["web"], properties.Applications.Select(a => a.Name));
        taskLog.Received(1).Warn("- old");
        builder.Received(1).WithDataFile(Arg.Any<byte[]>(), "custom.properties");
        builder.Received(1).WithArgument("customPropertiesFile", "custom.properties");
        Assert.NotNull(password);
        // The password is registered as a sensitive value, so the task log masks it.
        taskLog.Received(1).WithSensitiveValue(password!);
        // Decrypting the captured bytes with the captured password and parsing the JSON shows the
        // file holds only the fresh application.
        var sent = JsonConvert.DeserializeObject<ArgoCDCustomPropertiesDto>(new AesEncryption(password!).Decrypt(dataFile!))!;
        Assert.Equal(["web"], sent.Applications.Select(a => a.Name));
        // With the PullRequest commit method, the create-pull-request variable is "True".
        builder.Received(1).WithVariable("Octopus.Action.ArgoCD.PullRequest.Create", "True", false);
    }

    [Fact]
    public void Per_environment_pull_requests_follow_the_parent_environment_when_the_target_environment_has_one()
    {
        var properties = new ArgoCDActionCustomProperties();
        var factory = new ArgoCDActionCommandBuilderFactory();

        // PerEnvironment with no parent: the context's own Environments-1 is in the list, so a
        // pull request is created.
        factory.CreateArgoCommandBuilder("update-argo-cd-app-images", Context("PerEnvironment", ["Environments-1"], null, properties), taskLog);
        builder.Received(1).WithVariable("Octopus.Action.ArgoCD.PullRequest.Create", "True", false);
        builder.ClearReceivedCalls();

        // Same list with parent Environments-9: the parent is checked instead and is not listed,
        // so the variable becomes "False".
        factory.CreateArgoCommandBuilder("update-argo-cd-app-images", Context("PerEnvironment", ["Environments-1"], "Environments-9", properties), taskLog);
        builder.Received(1).WithVariable("Octopus.Action.ArgoCD.PullRequest.Create", "False", false);
    }

    [Fact]
    public void The_argo_command_needs_argo_custom_properties()
    {
        Assert.Throws<ArgumentNullException>(() =>
            new ArgoCDActionCommandBuilderFactory().CreateArgoCommandBuilder("update-argo-cd-app-images", Context("DirectCommit", [], null, null), taskLog));
    }
}
