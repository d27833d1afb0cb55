/*
 * Treats two tools as equal when they are the same concrete type with the same tool ID. The hash
 * uses only the tool ID, which stays consistent with that rule.
 */
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public class PlatformAwareDeploymentToolEqualityComparer : IEqualityComparer<PlatformAwareDeploymentTool>
    {
        public bool Equals(PlatformAwareDeploymentTool? x, PlatformAwareDeploymentTool? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (ReferenceEquals(x, null)) return false;
            if (ReferenceEquals(y, null)) return false;
            if (x.GetType() != y.GetType()) return false;
            return x.ToolId == y.ToolId;
        }

        public int GetHashCode(PlatformAwareDeploymentTool obj)
        {
            return obj.ToolId.GetHashCode();
        }
    }
}
