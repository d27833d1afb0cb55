/*
 * Version-controllable aggregate that holds a process template's ordered deployment steps and its
 * parameters, changed only through its own methods. Both constructors end up in the parameterless
 * one, which creates the two backing lists, so they are never null after construction. Steps added
 * one at a time first have slugs allocated against the steps already present. The step list is
 * flattened into actions, which are used for the disabled filter, the unsupported-type check and
 * two generators that emit action-indexed variable names.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.Icons;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Ocl.Converters;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables.Special;

namespace Octopus.Core.Model.ProcessTemplates;

[CanBeVersionControlled]
public class ProcessTemplate : Aggregate, IDocument<ProcessTemplateIdentifier>, INamed, ICanChangeSlug, IHaveSlug, IHaveSteps, IHaveTemplateSteps
{
    /// <summary>
    /// Action types are matched case-insensitively by ContainsUnsupportedActionTypes, so "AWS-ECS"
    /// matches too.
    /// </summary>
    readonly string[] unsupportedActionTypes = {"deploy-a-bicep-template", "aws-s3-create-bucket", "aws-ecs", "aws-ecs-update-service"};

    /// <summary>
    /// These are assigned only through the init setters in the parameterless constructor or
    /// replaced by the Clear methods, so the null! initialisers are never observed.
    /// </summary>
    List<DeploymentStep> steps = null!;
    List<ProcessTemplateParameter> parameters = null!;

    /// <summary>
    /// Chains to the parameterless constructor so the step and parameter lists exist before the
    /// identity fields are set.
    /// </summary>
    public ProcessTemplate(ProcessTemplateIdentifier id, string name, string slug, string description)
        : this()
    {
        Id = id;
        Name = name;
        Slug = slug;
        Description = description;
    }

    public ProcessTemplate()
    {
        Steps = new List<DeploymentStep>();
        Parameters = new List<ProcessTemplateParameter>();
    }

    public ProcessTemplateIdentifier Id { get; private set; }
    public string Name { get; private set; }

    public string Slug { get; private set; }

    public string Description { get; private set; }

    public Icon? Icon { get; private set; }

    [OclName("step")]
    public IReadOnlyList<DeploymentStep> Steps
    {
        get => steps;
        // ToList copies the incoming sequence into a new list, so later Add and Remove calls never
        // touch the caller's collection.
        private init => steps = value.ToList<DeploymentStep>();
    }

    public void AddStep(DeploymentStep step)
    {
        // Slugs are allocated against the existing steps before the append, so the new step is
        // compared only with steps already in the template.
        step.AllocateUniqueSlugsIfMissing(Steps);
        steps.Add(step);
    }

    public void AddSteps(IEnumerable<DeploymentStep> stepsToAdd)
    {
        foreach (var step in stepsToAdd)
        {
            AddStep(step);
        }
    }

    public void RemoveStep(DeploymentStep step)
    {
        // List.Remove drops only the first match by equality and does nothing if the step is
        // absent.
        steps.Remove(step);
    }

    public void ClearSteps()
    {
        // A new list replaces the old one instead of clearing it, so a Steps reference obtained
        // earlier keeps its previous items.
        steps = new List<DeploymentStep>();
    }

    [JsonIgnore]
    public IEnumerable<DeploymentAction> AllEnabledActions => AllActions.Where(a => !a.IsDisabled);

    [JsonIgnore]
    public IEnumerable<DeploymentAction> AllActions => Steps.SelectMany(s => s.Actions);

    [OclName("parameter")]
    public IReadOnlyList<ProcessTemplateParameter> Parameters
    {
        get => parameters;
        private init => parameters = value.ToList<ProcessTemplateParameter>();
    }

    public void AddParameter(ProcessTemplateParameter parameter)
    {
        // Parameter names are not checked here, so two parameters with the same name can coexist.
        parameters.Add(parameter);
    }

    public void AddParameters(IEnumerable<ProcessTemplateParameter> parametersToAdd)
    {
        foreach (var parameter in parametersToAdd)
        {
            AddParameter(parameter);
        }
    }

    public void ClearParameters()
    {
        parameters = new List<ProcessTemplateParameter>();
    }

    public void ChangeSlug(string slug)
    {
        // A null or empty slug is ignored silently. An unchanged slug returns before validation,
        // so only a real change can throw.
        if (string.IsNullOrEmpty(slug))
        {
            return;
        }

        if (Slug == slug)
        {
            return;
        }

        Ensure.SlugIsValid(slug);
        Slug = slug;
    }

    public void ChangeDescription(string? description)
    {
        Description = description;
    }

    public void ChangeName(string name)
    {
        Name = name;
    }

    public void RemoveIcon()
    {
        Icon = null;
    }

    public void ChangeIcon(string iconId, string color)
    {
        Ensure.IsNotNull(iconId, "Id");
        Ensure.IsNotNull(iconId, "Color");
        Icon = new Icon(iconId, color);
    }

    public IEnumerable<string> GetVariableNames(List<string> specialVariables)
    {
        // The special variables are filtered once to action and output variables, then reused for
        // every action.
        var variablesForAction = specialVariables.Where(special => SpecialVariables.IsActionVariable(special) || SpecialVariables.IsActionOutputVariable(special)).ToArray();

        foreach (var step in Steps)
        {
            foreach (var action in step.Actions)
            {
                // A fresh case-insensitive set per action removes case-only duplicates within that
                // action. The same key can still be yielded again for another action, under that
                // action's name.
                var usedVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Combines the action's property keys, its step's property keys and the special
                // variables that apply to this action type, then keeps only action or output
                // variable keys.
                usedVariables.AddRange(
                    action.Properties.Concat(step.Properties).Select(p => p.Key)
                          .Concat(variablesForAction.Where(p => SpecialVariables.AppliesToActionType(action.ActionType, p)))
                          .Where(p => SpecialVariables.IsActionVariable(p) || SpecialVariables.IsActionOutputVariable(p)));

                foreach (var variable in usedVariables)
                {
                    // This is an iterator, so nothing runs until enumeration and each enumeration
                    // recomputes everything.
                    yield return SpecialVariables.IndexProcessTemplateActionVariableByKey(variable, action.Name);
                }
            }
        }
    }
    
    /// <summary>
    /// Builds the same per-action key set as GetVariableNames, but each name is indexed by the
    /// caller's step name as well as the action name.
    /// </summary>
    public IEnumerable<string> GetVariableNamesForConsumer(List<string> specialVariables, string processTemplateStepName)
    {
        var variablesForAction = specialVariables.Where(special => SpecialVariables.IsActionVariable(special) || SpecialVariables.IsActionOutputVariable(special)).ToArray();

        foreach (var step in Steps)
        {
            foreach (var action in step.Actions)
            {
                var usedVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                usedVariables.AddRange(
                    action.Properties.Concat(step.Properties).Select(p => p.Key)
                          .Concat(variablesForAction.Where(p => SpecialVariables.AppliesToActionType(action.ActionType, p)))
                          .Where(p => SpecialVariables.IsActionVariable(p) || SpecialVariables.IsActionOutputVariable(p)));

                foreach (var variable in usedVariables)
                {
                    yield return SpecialVariables.IndexProcessTemplateActionVariableByStepNameAndKey(variable, processTemplateStepName, action.Name);
                }
            }
        }
    }

    public bool ContainsUnsupportedActionTypes()
    {
        return AllActions.Any(action => unsupportedActionTypes.Contains(action.ActionType, StringComparer.OrdinalIgnoreCase));
    }
}
