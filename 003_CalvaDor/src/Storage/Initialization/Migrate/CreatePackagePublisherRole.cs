using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Security.Permissions;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.Migrate
{
    /// <summary>
    /// Creates a user role holding only the package push permission and stores it under the fixed
    /// id "userroles-packagepublisher".
    /// </summary>
    public class CreatePackagePublisherRole : Migration
    {
        public override int Priority => 4;

        public override void Execute(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var publisherRole = new UserRole("Package publisher")
                {
                    Description = "Permits packages to be pushed to the Calvador's built-in NuGet feed.",
                    GrantedPermissions = { Permission.PackagePush }
                };

                // With a fixed id, running this again writes to the same document instead of
                // adding another role.
                session.Store(publisherRole, "userroles-packagepublisher");
                session.SaveChanges();
            }
        }
    }
}
