/*
 * Gathers prompted variables for a deployment or runbook run. GetPromptedDeclarations takes the
 * prompted release and library variables whose scope matches the environment, process owner and
 * channel. GetPromptedValues pairs each declaration with its trimmed value from a provider.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Variables;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy;

public class PromptedValue
{
    public VariableDeclaration Declaration { get; set; } = null!;

    public string? ProvidedValue { get; set; }

    public static List<PromptedValue> GetPromptedValues(IPromptedVariableValueProvider promptedVariableValueProvider, IReadOnlyList<VariableDeclaration> promptedVariableDeclarations)
    {
        // The output has one entry per declaration, in input order. A null provided value stays
        // null.
        return promptedVariableDeclarations.Select(variable => new
        {
            variable,
            providedValue = promptedVariableValueProvider.GetValue(variable)
        }).Select(a => new
        {
            a.variable,
            a.providedValue,
            isRequired = a.variable.Prompt.Required
        }).Select(a => new PromptedValue
        {
            Declaration = a.variable,
            ProvidedValue = a.providedValue?.Trim()
        }).ToList();
    }

    public static List<VariableDeclaration> GetPromptedDeclarations(IProcess process, DeploymentEnvironmentBase environment, ReadOnlyVariableCollection releaseVariables, ReadOnlyVariableCollection libraryVariables, TagTesterFactory tagTesterFactory, ISnapshot? release = null)
    {
        // Action, target role, machine and role are added with null values. The environment is set
        // to the given environment's Id.
        var scopeBuilder = new ScopeSpecificationBuilder
        {
            {ScopeField.Action, null},
            {ScopeField.TargetRole, null},
            {ScopeField.Environment, environment.Id},
            {ScopeField.Machine, null},
            {ScopeField.Role, null},
        };

        process.Switch(
            deploymentProcess => { scopeBuilder[ScopeField.ProcessOwner] = process.OwnerId; },
            runbookProcess => { scopeBuilder[ScopeField.ProcessOwner] = process.OwnerId; }
            );

        // With no release, the channel field is never added. A runbook snapshot adds it as null,
        // and a deployment release adds its channel Id.
        release?.Switch(
            deploymentRelease => { scopeBuilder[ScopeField.Channel] = deploymentRelease.ChannelId.Value; },
            runbookSnapshot => { scopeBuilder[ScopeField.Channel] = null; }
           );

        var scenario = new ScopeScenario(scopeBuilder);

        // Release variables come before library variables. Variables with a null scope are
        // dropped.
        return releaseVariables.Concat(libraryVariables).Where(v => v.IsPrompted).Where(v => v.Scope != null && scenario.AppliesTo(v.Scope, tagTesterFactory)).ToList();
    }
}
