/*
 * Runs the scoped user role migration against a substituted command executor and checks the ids it
 * gives the rows it inserts for a built-in team holding two roles. Reader calls are answered by
 * query name: GetNextKeyBlock gets a fresh one-row key table each time, and any other query gets
 * the teams table. Every scalar query returns Spaces-1, and each insert into ScopedUserRole is
 * recorded as its Id and UserRoleId parameters.
 */
using System.Data;
using DbUp.Engine.Output;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts;

namespace Octopus.Tests.Core.UpgradeScripts;

public class Script0168MigrateScopedUserRoleToTheirOwnTableTests
{
    [Fact]
    public void Built_in_team_with_two_roles_gives_the_fixed_id_to_its_system_role_only()
    {
        var teams = new DataTable();
        teams.Columns.Add("Id");
        teams.Columns.Add("Name");
        teams.Columns.Add("JSON");
        teams.Rows.Add("teams-administrators", "Octopus Administrators",
            "{\"ScopedUserRoles\":[{\"UserRoleId\":\"userroles-spacemanager\",\"TeamId\":\"teams-administrators\"},{\"UserRoleId\":\"userroles-systemadministrator\",\"TeamId\":\"teams-administrators\"}]}");
        var executor = Substitute.For<IDbCommandExecutor>();
        executor.ExecuteScalar<string>(Arg.Any<string>(), Arg.Any<IDictionary<string, object>>()).Returns("Spaces-1");
        // Incremented before each key block is read, so successive blocks hold 1, 2 and so on and
        // never repeat.
        var nextKey = 0;
        executor.When(x => x.ExecuteReader(Arg.Any<string>(), Arg.Any<Action<IDataReader>>(), Arg.Any<IDictionary<string, object>>(), Arg.Any<CommandType?>()))
            .Do(call => call.ArgAt<Action<IDataReader>>(1)(call.ArgAt<string>(0) == "GetNextKeyBlock" ? KeyReader(++nextKey) : teams.CreateDataReader()));
        var inserted = new List<(string Id, string UserRoleId)>();
        executor.When(x => x.ExecuteNonQuery(Arg.Is<string>(s => s.StartsWith("INSERT INTO [dbo].[ScopedUserRole]")), Arg.Any<IDictionary<string, object>>(), Arg.Any<CommandType?>()))
            .Do(call => inserted.Add(((string)call.ArgAt<IDictionary<string, object>>(1)["Id"], (string)call.ArgAt<IDictionary<string, object>>(1)["UserRoleId"])));

        new Script0168MigrateScopedUserRoleToTheirOwnTable().Execute(executor, Substitute.For<IUpgradeLog>());

        // The two roles must get different ids, and only the system administrator role takes the
        // fixed administrators system id.
        Assert.Equal(2, inserted.Select(i => i.Id).Distinct().Count());
        Assert.Contains(("scopeduserroles-administrators-system", "userroles-systemadministrator"), inserted);
    }

    /// <summary>
    /// Builds a single-row reader with an integer Key column holding the given value, which is how
    /// the key block query is answered.
    /// </summary>
    static IDataReader KeyReader(int key)
    {
        var table = new DataTable();
        table.Columns.Add("Key", typeof(int));
        table.Rows.Add(key);
        return table.CreateDataReader();
    }
}
