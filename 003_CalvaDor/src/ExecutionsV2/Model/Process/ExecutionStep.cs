/*
 * Describes one step of an execution process: its identity, ordering, pre-acquisition flag,
 * package requirement, start trigger, condition, properties and the actions it runs. Every value
 * comes from the constructor, and only StartTrigger can be reassigned from outside afterwards.
 */
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Process;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionStep
{
    public string Id { get; private set; }
    public string Name { get; private set; }
    public string StepNumber { get; private set; }
    /// <summary>
    /// ExecutionProcess step queries sort by this value, not by list position; StepNumber is a
    /// separate string kept as given.
    /// </summary>
    public int StepOrder { get; private set; }
    /// <summary>
    /// Decides which ExecutionProcess step list holds this step: the pre-acquisition list when
    /// true, the post-acquisition list otherwise.
    /// </summary>
    public bool IsPreAcquisition { get; private set; }
    public string Slug { get; private set; }
    public ExecutionStepPackageRequirement PackageRequirement { get; private set; }
    public List<ExecutionAction> Actions { get; private set; }
    /// <summary>
    /// Code that holds a step can replace its trigger after construction, unlike every other
    /// property.
    /// </summary>
    public ExecutionStepStartTrigger StartTrigger { get; set; }
    public ExecutionStepCondition Condition { get; private set; }

    public PropertiesDictionary Properties { get; private set; }

    public ExecutionStep(string id, string name, string stepNumber, int stepOrder, bool isPreAcquisition, ExecutionStepPackageRequirement packageRequirement, ExecutionStepStartTrigger startTrigger, ExecutionStepCondition condition, PropertiesDictionary properties, List<ExecutionAction> actions, string slug)
    {
        Id = id;
        Name = name;
        StepNumber = stepNumber;
        StepOrder = stepOrder;
        IsPreAcquisition = isPreAcquisition;
        Slug = slug;
        PackageRequirement = packageRequirement;
        Actions = actions;
        StartTrigger = startTrigger;
        Condition = condition;
        Properties = properties;
    }
}
