using Octopus.Core.Model.Logging;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

/// <summary>
/// The ActivityLog table was dropped by upgrade script 0014 (task logs are files), so the current
/// storage never saves an ActivityLog document.
/// </summary>
public class ActivityLogRestriction : IsNotARestrictableModel<ActivityLog>
{
}
