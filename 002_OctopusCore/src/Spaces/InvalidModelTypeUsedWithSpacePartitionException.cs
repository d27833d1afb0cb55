/*
 * Signals that a model type lacking IMayHaveSpace was used with a space partition, and gives the
 * type's full name.
 */
using System;
using Octopus.Core.Model;

namespace Octopus.Core.Spaces
{
    public class InvalidModelTypeUsedWithSpacePartitionException : Exception
    {
        public InvalidModelTypeUsedWithSpacePartitionException(Type modelType)
            : base($"Model type ${modelType.FullName} must implement ${nameof(IMayHaveSpace)} to be used with ${nameof(ISpacePartition)}")
        { }
    }
}
