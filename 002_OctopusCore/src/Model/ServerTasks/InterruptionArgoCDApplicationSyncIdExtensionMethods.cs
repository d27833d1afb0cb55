/*
 * Extension method that wraps a Guid in an InterruptionArgoCDApplicationSyncId, allowing fluent
 * conversion at call sites.
 */
using System;

namespace Octopus.Core.Model.ServerTasks
{
    public static class InterruptionArgoCDApplicationSyncIdExtensionMethods
    {
        public static InterruptionArgoCDApplicationSyncId ToInterruptionArgoCDApplicationSyncId(this Guid value)
        {
            return new InterruptionArgoCDApplicationSyncId(value);
        }
    }
}
