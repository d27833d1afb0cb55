/*
 * Collects scripts by syntax, output variables, an optional isolation mutex timeout and an
 * optional Kubernetes script pod service account name. Each With... call returns the same builder
 * so the calls can be chained. Build hands these to a RawShellCommand. RawShellCommandExecutor
 * runs its scripts and then attaches the output variables to the result.
 */
using System;
using System.Collections.Generic;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Variables;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;

public class RawShellCommandBuilder : IRawShellCommandBuilder
{
    /// <summary>
    /// Each WithScript call adds one body under its syntax.
    /// </summary>
    private readonly ScriptCollection scripts = new();
    /// <summary>
    /// Kept in the order they were added; the executor adds them to the result in that order.
    /// </summary>
    private readonly List<OutputVariable> outputVariables = new();

    /// <summary>
    /// This field and the service account name stay null unless set, and null is passed on to the
    /// executor as-is.
    /// </summary>
    private TimeSpan? isolationMutexTimeout;
    private string? kubernetesScriptPodServiceAccountName;

    public IRawShellCommandBuilder WithScript(ScriptSyntax syntax, string body)
    {
        scripts.Add(syntax, body);
        return this;
    }
    
    public IRawShellCommandBuilder WithIsolationTimeout(TimeSpan mutexTimeout)
    {
        this.isolationMutexTimeout = mutexTimeout;
        return this;
    }

    public IRawShellCommandBuilder WithOutputVariable(OutputVariable outputVariable)
    {
        outputVariables.Add(outputVariable);
        return this;
    }

    public IRawShellCommandBuilder WithKubernetesScriptPodServiceAccountName(string serviceAccountName)
    {
        kubernetesScriptPodServiceAccountName = serviceAccountName;
        return this;
    }

    public RawShellCommand Build()
    {
        return new(scripts, outputVariables, isolationMutexTimeout, kubernetesScriptPodServiceAccountName);
    }

    public void Accept(IActionCommandVisitor visitor) => visitor.Visit(this);
}
