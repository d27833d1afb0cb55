/*
 * Wraps any exception raised by the policy engine under a fixed message and keeps the original as
 * InnerException.
 */
using System;

namespace Octopus.Core.Features.CompliancePolicies;

public class CompliancePolicyEngineEvaluationException : Exception
{
    public CompliancePolicyEngineEvaluationException(Exception engineException)
        : base("Unable to evaluate compliance policy", engineException)
    {
    }
}
