/*
 * Wraps a failed directory move, naming both paths and the cause, so the migration's filtered
 * handlers can catch it by type.
 */
using System;

namespace Octopus.Core.UpgradeScripts;

internal class UnableToMoveDirectoryException : Exception
{
    public UnableToMoveDirectoryException(string problemDirectory, string destination, Exception innerException) : base(
        $"Could not move {problemDirectory} to {destination} because {innerException.Message}", innerException)
    {
    }
}
