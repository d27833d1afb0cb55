/*
 * Strongly typed Guid identifier for InterruptionArgoCDApplicationSync records, so they cannot be
 * mixed up with other Guid ids.
 */
using System;
using Octopus.TinyTypes;

namespace Octopus.Core.Model.ServerTasks
{
    public class InterruptionArgoCDApplicationSyncId : GuidTinyType
    {
        public InterruptionArgoCDApplicationSyncId(Guid value) : base(value)
        {
        }
    }
}
