/*
 * Maps action-command service message names to the orchestrator that handles them, matching names
 * case-insensitively under the current culture. The constructor indexes every name from every
 * injected orchestrator and rejects any name claimed twice. Lookups then go straight to that
 * dictionary. The interface's default method checks whether a name is known by scanning the list
 * of supported names.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public interface IActionCommandServiceMessageOrchestratorProvider
    {
        IReadOnlyCollection<string> SupportedActionCommandServiceMessageNames { get; }
        bool GetOrchestratorByScriptOutputActionName(string scriptOutputActionName, [MaybeNullWhen(false)] out IActionCommandServiceMessageOrchestrator orchestrator);

        /// <summary>
        /// Default interface method, callable only through an
        /// IActionCommandServiceMessageOrchestratorProvider reference; it scans the names linearly
        /// using the same culture-insensitive comparison as the dictionary.
        /// </summary>
        public bool MessageNameIsKnown(string scriptOutputActionName)
        {
            return SupportedActionCommandServiceMessageNames.Any(n =>
                n.Equals(scriptOutputActionName, StringComparison.CurrentCultureIgnoreCase));
        }
    }

    public class ActionCommandServiceMessageOrchestratorProvider: IActionCommandServiceMessageOrchestratorProvider
    {
        private readonly Dictionary<string, IActionCommandServiceMessageOrchestrator>
            serviceMessageNameToOrchestrator;

        public ActionCommandServiceMessageOrchestratorProvider(
            IActionCommandServiceMessageOrchestrator[] serviceMessageOrchestrators)
        {
            // Because the comparer ignores case, "Foo" and "FOO" count as the same name. If one
            // orchestrator lists "Foo" and another lists "FOO", TryAdd fails and the constructor
            // throws.
            serviceMessageNameToOrchestrator = new Dictionary<string, IActionCommandServiceMessageOrchestrator>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var orchestrator in serviceMessageOrchestrators)
            foreach (var serviceMessageName in orchestrator.SupportedMessageNames)
                if (!serviceMessageNameToOrchestrator.TryAdd(serviceMessageName, orchestrator))
                    throw new ArgumentException("The service message: " + serviceMessageName + " can not be processed by multiple IActionCommandServiceMessageOrchestrators");
        }

        /// <summary>
        /// Copies the keys into a new array on each access, so callers get a snapshot that later
        /// changes cannot alter.
        /// </summary>
        public IReadOnlyCollection<string> SupportedActionCommandServiceMessageNames => serviceMessageNameToOrchestrator.Keys.ToArray();

        public bool GetOrchestratorByScriptOutputActionName(string scriptOutputActionName,
            [MaybeNullWhen(false)] out IActionCommandServiceMessageOrchestrator orchestrator)
        {
            // Returns false with orchestrator set to null when no orchestrator was registered for
            // the name.
            return serviceMessageNameToOrchestrator.TryGetValue(scriptOutputActionName, out orchestrator);
        }
    }
}
