/*
 * Holds two migrations: one reads every library variable set and saves the session, the other
 * extends the project contributor role with the action template permissions.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Model.Variables;
using Raven.Client;
using Octopus.Platform.Security.Permissions;
using Octopus.Platform.Documents.Model.Users;

namespace CalvaDor.Storage.Initialization.Migrate
{
    public class EnsureLibraryVariableSetContentTypeIsSet : Migration
    {
        public override int Priority => 6;

        public override void Execute(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                // Waits for the index, loads every LibraryVariableSet into this session, then
                // calls SaveChanges on that same session.
                var libraryVariables = session.Query<LibraryVariableSet>().WaitForAges().FetchAllUnsynchronized();
                session.SaveChanges();
            }
        }
    }

    public class GrantActionTemplatePermissions : Migration
    {
        public override int Priority => 5;

        public override void Execute(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                UserRole role = session.LoadRequired<UserRole>("userroles-projectcontributor");
                // Union drops duplicates, so running again adds nothing: a role holding
                // ActionTemplateView plus one other permission ends with five. ToArray takes the
                // result before Clear, which matters because Union is lazy and would otherwise
                // read the emptied list.
                var permissions = role.GrantedPermissions.Union(new[]
                {
                    Permission.ActionTemplateView, Permission.ActionTemplateEdit, Permission.ActionTemplateSearch, Permission.ActionTemplateCreate
                }).ToArray();
                role.GrantedPermissions.Clear();
                role.GrantedPermissions.AddRange(permissions);
                session.SaveChanges();
            }
        }
    }
}
