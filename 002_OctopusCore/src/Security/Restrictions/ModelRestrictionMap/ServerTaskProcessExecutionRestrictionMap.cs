/*
 * Withholds server task process execution records in a space from users.
 */
using Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Model;
using Octopus.Core.Model.ServerTaskProcessExecutions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ServerTaskProcessExecutionRestrictionMap : SpaceDocumentRestrictionDefinition<ServerTaskProcessExecution, ServerTaskProcessExecutionId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ServerTaskProcessExecution, ServerTaskProcessExecutionId> restrictionBuilder)
        {
            // Every operation, including view, uses the OnlySystemCan convention, so unlike sample
            // projects no user permission opens these records for reading. Scoping is off, so no
            // project or environment context changes the outcome.
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions
                                                                     .OnlySystemCanView()
                                                                     .OnlySystemCanEdit()
                                                                     .OnlySystemCanCreate()
                                                                     .OnlySystemCanDelete(), 
                                                                 scoping => scoping.NotScoped());
        }
    }
}
