using System;

namespace Octopus.Core.Model.Projects
{
    public class InvalidDefectIndexException : Exception
    {
        /// <summary>
        /// The message includes the requested index.
        /// </summary>
        public InvalidDefectIndexException(int idx) : base($"Index does not exist {idx}") { }
    }
}
