/*
 * Follows a running script by its ticket until it finishes and returns its result; one overload
 * also hands collected artifacts to a callback.
 */
using System;
using System.Collections.Generic;
using Octopus.Tentacle.Contracts;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles
{
    public interface IScriptObserver
    {
        ScriptResult ObserveUntilComplete(ScriptTicket ticket);
        ScriptResult ObserveUntilComplete(ScriptTicket ticket, Action<IEnumerable<CollectedArtifact>> collectArtifacts);
    }
}
