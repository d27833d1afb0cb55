/*
 * Resolves an action handler for an action type. Handlers passed in directly are searched first by
 * case-insensitive Id. Only if none matches are step-package handlers searched, newest semantic
 * version first, optionally limited to the major version of a requested version string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.Versioning.Semver;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class ActionHandlerRegistry(IEnumerable<IActionHandler> actionHandlers, IStepPackageActionHandlerRegistry stepPackageRegistry) : IActionHandlerRegistry
{
    /// <summary>
    /// Descending semantic-version order means the first match found later is the newest version of
    /// that handler.
    /// </summary>
    private readonly IOrderedEnumerable<IVersionedActionHandler> stepPackageActionHandlersOrderedByVersion = stepPackageRegistry.ActionHandlers.OrderByDescending(h => h.Version, new SemanticVersionComparer());

    public IActionHandler? GetHandler(string actionType, string? version = null)
    {
        var handler = actionHandlers.FirstOrDefault(handler => HandlerMatchesAction(handler, actionType));
        // The version argument only filters step-package handlers; directly supplied handlers
        // match on Id alone, whatever version is asked for.
        handler ??= stepPackageActionHandlersOrderedByVersion.FirstOrDefault(handler => StepPackageHandlerMatchesAction(handler, actionType, version));

        return handler;
    }

    bool HandlerMatchesAction(IActionHandler actionHandler, string actionType)
    {
        return actionHandler.Id.Equals(actionType, StringComparison.OrdinalIgnoreCase);
    }

    bool StepPackageHandlerMatchesAction(IVersionedActionHandler actionHandler, string actionType, string? version)
    {
        if (!HandlerMatchesAction(actionHandler, actionType))
        {
            return false;
        }

        var actionHandlerVersion = SemVerFactory.CreateVersion(actionHandler.Version);
        // A null version accepts the newest handler of any major version. For example, requesting
        // 2.0.0 when 3.1.0 and 2.4.0 exist skips 3.1.0 and returns 2.4.0, since minor and patch
        // are not compared.
        return version == null || actionHandlerVersion.Major == SemVerFactory.CreateVersion(version).Major;
    }
}
