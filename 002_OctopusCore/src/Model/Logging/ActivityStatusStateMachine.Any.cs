using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Logging
{
    public partial class ActivityStatusStateMachine
    {
        /// <summary>
        /// True when at least one of the statuses is one of those to check; an empty list gives
        /// false.
        /// </summary>
        public static bool Any(List<ActivityStatus> statuses, params ActivityStatus[] statusesToCheck)
        {
            return statuses.Any(s => statusesToCheck.Contains(s));
        }
    }
}
