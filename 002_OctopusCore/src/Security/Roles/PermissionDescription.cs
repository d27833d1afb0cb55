/*
 * Describes a permission with its supported restrictions and description text, and the three
 * subclasses fix where it may be granted: system level only, space level only, or both.
 */
using Octopus.Core.Extensions;

namespace Octopus.Core.Security.Roles
{
    public abstract class PermissionDescription
    {
        public abstract bool CanApplyAtSystemLevel { get; }
        public abstract bool CanApplyAtSpaceLevel { get; }
        /// <summary>
        /// Neither SupportedRestrictions nor Description is set by a constructor here, so both stay
        /// null until assigned.
        /// </summary>
        public string[] SupportedRestrictions { get; set; }
        public string Description { get; set; }
    }

    public class SystemOnlyPermissionDescription : PermissionDescription
    {
        public override bool CanApplyAtSystemLevel => true;
        public override bool CanApplyAtSpaceLevel => false;
    }

    public class SpaceOnlyPermissionDescription : PermissionDescription
    {
        public override bool CanApplyAtSystemLevel => false;
        public override bool CanApplyAtSpaceLevel => true;
    }

    public class MixedPermissionDescription : PermissionDescription
    {
        public override bool CanApplyAtSystemLevel => true;
        public override bool CanApplyAtSpaceLevel => true;
    }
}
