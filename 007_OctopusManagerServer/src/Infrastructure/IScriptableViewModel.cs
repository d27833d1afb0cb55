/*
 * Lets a view model produce command-line invocations for a named instance, plus invocations that
 * undo them.
 */
using System.Collections.Generic;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Infrastructure
{
    public interface IScriptableViewModel
    {
        string InstanceName { get; }
        IEnumerable<CommandLineInvocation> GenerateScript();
        IEnumerable<CommandLineInvocation> GenerateRollbackScript();
    }
}
