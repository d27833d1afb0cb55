/*
 * Declares who may view, edit, create and delete teams and team read models in space and system
 * partitions. Each team definition maps the four operations to the Team permissions and adds the
 * no-escalation restriction after And(). The space variant also marks the permissions as not
 * scoped. Closed subclasses fix the generic team type to Team, EveryoneTeam or ConfigurableTeam so
 * each has its own definition. Read model definitions use the same permission mapping but add no
 * escalation restriction.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class TeamSpaceRestrictionDefinition<T> : SpaceDocumentRestrictionDefinition<T, string> where T : Team
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<T, string> restrictionBuilder)
    {
        // NotScoped means project, environment or tenant scope on the role plays no part in these
        // team permissions.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions
                    .View(Permission.TeamView)
                    .Edit(Permission.TeamEdit)
                    .Create(Permission.TeamCreate)
                    .Delete(Permission.TeamDelete),
                scoping => scoping.NotScoped())
            .And()
            .AddCustomRestriction<SpaceTeamChangesMustNotEscalatePermissionsRestriction<T>>();
    }
}

/// <summary>
/// Closed subclasses give Team, EveryoneTeam and ConfigurableTeam each a concrete definition of the
/// same rules.
/// </summary>
public class TeamSpaceRestrictionDefinition : TeamSpaceRestrictionDefinition<Team>
{
}

public class EveryoneTeamSpaceRestrictionDefinition : TeamSpaceRestrictionDefinition<EveryoneTeam>
{
}

public class ConfigurableTeamSpaceRestrictionDefinition : TeamSpaceRestrictionDefinition<ConfigurableTeam>
{
}

/// <summary>
/// The system partition builder takes no scoping argument, unlike the space one.
/// </summary>
public class TeamSystemRestrictionDefinition<T> : SystemDocumentRestrictionDefinition<T, string> where T : Team
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<T, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions
                .View(Permission.TeamView)
                .Edit(Permission.TeamEdit)
                .Create(Permission.TeamCreate)
                .Delete(Permission.TeamDelete))
            .And()
            .AddCustomRestriction<SystemTeamChangesMustNotEscalatePermissionsRestriction<T>>();
    }
}

public class TeamSystemRestrictionDefinition : TeamSystemRestrictionDefinition<Team>
{
}

public class EveryoneTeamSystemRestrictionDefinition : TeamSystemRestrictionDefinition<EveryoneTeam>
{
}

public class ConfigurableTeamSystemRestrictionDefinition : TeamSystemRestrictionDefinition<ConfigurableTeam>
{
}

/// <summary>
/// Read models get only the conventional permissions; membership escalation is checked on the Team
/// types themselves.
/// </summary>
public class TeamReadModelSpaceRestrictionDefinition : SpaceDocumentRestrictionDefinition<TeamReadModel, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<TeamReadModel, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions.View(Permission.TeamView)
                    .Edit(Permission.TeamEdit)
                    .Create(Permission.TeamCreate)
                    .Delete(Permission.TeamDelete),
                scoping => scoping.NotScoped());
    }
}

public class TeamReadModelSystemRestrictionDefinition : SystemDocumentRestrictionDefinition<TeamReadModel, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<TeamReadModel, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions.View(Permission.TeamView)
                .Edit(Permission.TeamEdit)
                .Create(Permission.TeamCreate)
                .Delete(Permission.TeamDelete));
    }
}
