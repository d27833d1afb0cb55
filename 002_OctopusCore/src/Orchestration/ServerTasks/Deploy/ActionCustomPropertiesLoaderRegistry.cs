/*
 * Finds the one registered custom-properties loader whose ActionTypes contain a given action type,
 * or null when none matches.
 */
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Orchestration.ServerTasks.Deploy
{
    public class ActionCustomPropertiesLoaderRegistry
    {
        private IEnumerable<IActionCustomPropertiesLoader> loaders;
        public ActionCustomPropertiesLoaderRegistry(IEnumerable<IActionCustomPropertiesLoader> loaders)
        {
            this.loaders = loaders;
        }

        public IActionCustomPropertiesLoader? Get(string actionType)
        {
            // SingleOrDefault throws if more than one loader lists the same action type.
            return loaders.SingleOrDefault(l => l.ActionTypes.Contains(actionType));
        }
    }
}
