/*
 * Watches a started script, identified by its ticket, until it completes and returns its result.
 * One overload also receives the collected artifacts through a callback.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public interface IScriptObserver
    {
        ScriptResult ObserveUntilComplete(ScriptTicket ticket);
        ScriptResult ObserveUntilComplete(ScriptTicket ticket, Action<IEnumerable<CollectedArtifact>> collectArtifacts);
    }
}
