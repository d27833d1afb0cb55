using System;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions;

/// <summary>
/// Strongly typed id for a resume-current-steps execution.
/// </summary>
public class ResumeCurrentStepsExecutionId : GuidTinyType
{
    public ResumeCurrentStepsExecutionId(Guid value)
        : base(value)
    {
    }

    /// <summary>
    /// The default constructor takes a random Guid.
    /// </summary>
    public ResumeCurrentStepsExecutionId()
        : base(Guid.NewGuid())
    {
    }
}
