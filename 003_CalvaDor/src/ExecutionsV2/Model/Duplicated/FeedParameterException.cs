using System;

namespace CalvaDor.ExecutionsV2.Model.Duplicated;

/// <summary>
/// This is a duplication of CalvaDor.Extensions.Deployments.Execution.Legacy.FeedParameterException .
/// It was created to allow that to be moved to a common repo, and will be removed when the legacy execution system is removed from octopus.
/// </summary>
public class FeedParameterException : Exception
{
    /// <summary>
    /// Reuses the inner message, so the wrapper shows the same text while keeping the original as
    /// InnerException.
    /// </summary>
    public FeedParameterException(Exception inner) : base(inner.Message, inner)
    {
    }
}
