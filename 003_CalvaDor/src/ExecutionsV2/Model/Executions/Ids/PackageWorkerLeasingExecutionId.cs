/*
 * Typed GUID identifier for package worker leasing executions; the parameterless constructor
 * assigns a random Guid.NewGuid().
 */
using System;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.Ids;

public class PackageWorkerLeasingExecutionId : GuidTinyType
{
    public PackageWorkerLeasingExecutionId(Guid value)
        : base(value)
    {
    }

    public PackageWorkerLeasingExecutionId()
        : base(Guid.NewGuid())
    {
    }
}
