/*
 * Describes one dependency an action needs before any workers are leased. Machines are held only
 * through the IMachineRequiringPackage interface. The protected constructor means instances come
 * only from subclasses.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class DependencyRequiredByActionBeforeLeasing
{
    protected DependencyRequiredByActionBeforeLeasing(
        ActionPackageReferenceName actionPackageReference,
        bool isRawScripting,
        IEnumerable<IMachineRequiringPackage> requiredOnMachines)
    {
        ActionPackageReference = actionPackageReference;
        RequiredOnMachines = requiredOnMachines;
        IsRawScripting = isRawScripting;
    }

    public ActionPackageReferenceName ActionPackageReference { get; }
    public string ActionId => ActionPackageReference.ActionId;
    public bool IsRawScripting { get; }

    /// <summary>
    /// Each entry becomes one per-machine execution when DependencyActionExecutionFrozen.Create
    /// runs.
    /// </summary>
    public IEnumerable<IMachineRequiringPackage> RequiredOnMachines { get; }
}
