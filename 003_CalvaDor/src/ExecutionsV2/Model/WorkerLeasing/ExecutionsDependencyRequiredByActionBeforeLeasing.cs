/*
 * Abstract base for an action's dependency as known before workers are leased: the action package
 * reference, a raw-scripting flag and the machines it is needed on. Subclasses supply DeepClone,
 * and the protected copy constructor gives them a base to build on. Equality is written by hand
 * and compares the reference, the flag and the machine lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model.Cloning;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing;

public abstract class ExecutionsDependencyRequiredByActionBeforeLeasing : IDeepCloneable<ExecutionsDependencyRequiredByActionBeforeLeasing>, IEquatable<ExecutionsDependencyRequiredByActionBeforeLeasing>
{
    public abstract ExecutionsDependencyRequiredByActionBeforeLeasing DeepClone();

    /// <summary>
    /// Leaves every property at its default, so ActionPackageReference and RequiredOnMachines are
    /// null until set.
    /// </summary>
    protected ExecutionsDependencyRequiredByActionBeforeLeasing()
    {
    }

    protected ExecutionsDependencyRequiredByActionBeforeLeasing(ActionPackageReferenceName actionPackageReference, bool isRawScripting, List<IMachineRequiringPackage> requiredOnMachines)
    {
        ActionPackageReference = actionPackageReference;
        RequiredOnMachines = requiredOnMachines;
        IsRawScripting = isRawScripting;
    }
    
    public ActionPackageReferenceName ActionPackageReference { get; private set; }

    public string ActionId => ActionPackageReference.ActionId;
        
    public bool IsRawScripting { get; private set; }

    public List<IMachineRequiringPackage>? RequiredOnMachines { get; private set; }

    
    //Deep Clone copy constructor
    protected ExecutionsDependencyRequiredByActionBeforeLeasing(ExecutionsDependencyRequiredByActionBeforeLeasing source)
    {
        ActionPackageReference = source.ActionPackageReference?.DeepClone();
        IsRawScripting = source.IsRawScripting;
        // Each machine is cloned into a new list, and a null source list stays null.
        RequiredOnMachines = source.RequiredOnMachines?.Select(x => x.DeepClone()).ToList();
    }
    // We can't rely on the C# generated virtual Equals function because of the use of IMachineRequiringPackage
    //  There is an open issue where this isn't possible: https://github.com/dotnet/roslyn/issues/61598
    public virtual bool Equals(ExecutionsDependencyRequiredByActionBeforeLeasing? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        if (!Equals(ActionPackageReference, other.ActionPackageReference))
        {
            return false;
        }
        if (IsRawScripting != other.IsRawScripting)
        {
            return false;
        }
        if (!Octopus.Data.Model.Equatable.EquatableHelpers.EnumerablesEqual(RequiredOnMachines, other.RequiredOnMachines))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Any object that is not of this base type becomes null here and so compares unequal.
    /// </summary>
    public override bool Equals(object? obj) => Equals(obj as ExecutionsDependencyRequiredByActionBeforeLeasing);

    /// <summary>
    /// Hashes the same three parts that Equals compares, in a fixed order. It skips a null
    /// reference, a null list and null machine entries, and adds machines in list order.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        if (ActionPackageReference != null)
        {
            hashCode.Add(ActionPackageReference);
        }
        hashCode.Add(IsRawScripting);
        if (RequiredOnMachines != null)
        {
            foreach (var machine in RequiredOnMachines)
            {
                if (machine != null)
                {
                    hashCode.Add(machine);
                }
            }
        }
        return hashCode.ToHashCode();
    }
}
