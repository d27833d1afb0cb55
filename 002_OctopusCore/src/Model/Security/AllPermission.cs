/*
 * Permission that applies to every entity type, because IsValidFor ignores its argument.
 * Authorization falls back to the base Permission behavior.
 */
using System;

namespace Octopus.Core.Model.Security
{
    [PermissionInfo(Noun = "(All permissions)", 
        Description = "Users can do anything.", 
        Verb = "(All)", 
        UseWhen = "You want to prevent a group from making any changes.")]
    public class AllPermission : Permission
    {
        public override bool IsValidFor(Type type)
        {
            return true;
        }

        public AllPermission()
        {
        }

    }
}
