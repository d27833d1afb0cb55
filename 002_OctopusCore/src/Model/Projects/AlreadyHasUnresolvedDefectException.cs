using System;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Thrown when a defect is reported on a release whose latest defect is still unresolved;
    /// callers turn it into their own message.
    /// </summary>
    public class AlreadyHasUnresolvedDefectException : Exception
    {
        public AlreadyHasUnresolvedDefectException() : base("The release already has an unresolved defect") { }
    }
}
