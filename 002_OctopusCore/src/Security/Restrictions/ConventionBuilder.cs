/*
 * Collects one permission rule each for view, edit, create and delete through a fluent chain, then
 * packages the four into a Conventions object. The return types step from the view stage to edit,
 * create and delete, and finally to the complete stage. Build's definition receives the view stage
 * and must return the complete stage, so it sets the four rules in that order. Each rule is tied
 * to a permission, unrestricted, or limited to the system.
 */
using System;
using Octopus.Core.Resources;
using Octopus.Core.Security.Roles;

namespace Octopus.Core.Security.Restrictions;

public class ConventionBuilder : IConventionalRestriction, 
    IConventionalRestrictionView, 
    IConventionalRestrictionEdit, 
    IConventionalRestrictionCreate, 
    IConventionalRestrictionDelete, 
    IConventionalRestrictionComplete
{
    /// <summary>
    /// These fields start as null and are filled only by the chain; Build reads them after the
    /// definition returns.
    /// </summary>
    PermissionValidator view = null!;
    PermissionValidator edit = null!;
    PermissionValidator create = null!;
    PermissionValidator delete = null!;

    public Conventions Build(Func<IConventionalRestrictionView, IConventionalRestrictionComplete> conventionsDefinition)
    {
        // The definition changes this builder through the interfaces it implements, so the fields
        // hold the rules by the time Conventions is constructed. Calling Build again on the same
        // instance overwrites them.
        conventionsDefinition(this);
        
        return new Conventions(view, edit, create, delete);
    }
    
    public IConventionalRestrictionEdit View(Permission permission)
    {
        view = PermissionValidator.FromPermission(permission);
        return this;
    }
    
    public IConventionalRestrictionEdit ViewIsUnrestricted()
    {
        view = PermissionValidator.Unrestricted();
        return this;
    }

    public IConventionalRestrictionEdit OnlySystemCanView()
    {
        view = PermissionValidator.OnlySystemCanPerformAction();
        return this;
    }

    public IConventionalRestrictionCreate Edit(Permission permission)
    {
        edit = PermissionValidator.FromPermission(permission);
        return this;
    }

    public IConventionalRestrictionCreate EditIsUnrestricted()
    {
        edit = PermissionValidator.Unrestricted();
        return this;
    }
    
    public IConventionalRestrictionCreate OnlySystemCanEdit()
    {
        edit = PermissionValidator.OnlySystemCanPerformAction();
        return this;
    }

    public IConventionalRestrictionDelete Create(Permission permission)
    {
        create = PermissionValidator.FromPermission(permission);
        return this;
    }

    public IConventionalRestrictionDelete CreateIsUnrestricted()
    {
        create = PermissionValidator.Unrestricted();
        return this;
    }

    public IConventionalRestrictionDelete OnlySystemCanCreate()
    {
        create = PermissionValidator.OnlySystemCanPerformAction();
        return this;
    }

    public IConventionalRestrictionComplete Delete(Permission permission)
    {
        delete = PermissionValidator.FromPermission(permission);
        return this;
    }

    public IConventionalRestrictionComplete DeleteIsUnrestricted()
    {
        delete = PermissionValidator.Unrestricted();
        return this;
    }

    public IConventionalRestrictionComplete OnlySystemCanDelete()
    {
        delete = PermissionValidator.OnlySystemCanPerformAction();
        return this;
    }
}
