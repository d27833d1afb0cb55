/*
 * Raised when an upgrade script type cannot be built. The message names the type, points to
 * DatabaseUpgradeScriptDependencies, and the inner exception is kept.
 */
using System;
using Autofac.Core;

namespace Octopus.Core.Initialization
{
    public class UpgradeScriptResolutionException: Exception
    {
        public UpgradeScriptResolutionException(Type scriptType, DependencyResolutionException innerException)
            : base($"Failed to resolve script {scriptType.FullName}. One of its dependencies probably needs to be whitelisted in {nameof(DatabaseUpgradeScriptDependencies)}. Exception Details: {innerException.Message}", innerException)
        {
        }
    }
}
