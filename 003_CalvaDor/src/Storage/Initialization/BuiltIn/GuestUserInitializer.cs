/*
 * Keeps the guest account document in step with the guest-login setting each time the store is
 * initialized. Depending on the setting and what is stored, it creates and enrols the account,
 * reactivates it, or deactivates it. Changes go through one session and are saved only on a branch
 * that altered something.
 */
using System;
using System.Linq;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.Users;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Documents.Persistence.Indexes;
using Octopus.Platform.Util;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
  public class GuestUserInitializer : IInitializeDocumentStore
  {
    private readonly IWebPortalConfiguration configuration;
    private readonly ILog log = Log.Octopus();

    public GuestUserInitializer(IWebPortalConfiguration configuration)
    {
      this.configuration = configuration;
    }

    public void Initialize(IDocumentStore store)
    {
      using (var session = store.SafeOpenSession())
      {
        // The fixed id "users-guest" is how the guest is found, so the store call below must reuse
        // the same id.
        var user = session.Load<User>("users-guest");

        if (configuration.GuestLoginEnabled)
        {
          if (user == null)
          {
            log.Info("Creating guest user");

            user = new User("guest") { DisplayName = "Guest" };
            // The account gets a random 20-character password, which this code does not keep
            // anywhere else.
            user.SetPassword(RandomStringGenerator.Generate(20));
            session.Store(user, "users-guest");

            var apiKey = ApiKey.Import(user.Id, "API-GUEST", "API-GUEST");
            session.Store(apiKey, apiKey.Id);

            var team = session.Load<Team>(Team.EveryoneTeamId);
            // Throwing here leaves the new user and key unsaved, because the SaveChanges call
            // below is never reached.
            if (team == null)
              throw new Exception("Everyone team does not exist");

            if (!team.MemberUserIds.Contains(user.Id))
            {
              log.Info("Adding guest user to the " + team.Name + " team");
              team.MemberUserIds.Add(user.Id);
            }

            session.SaveChanges();
          }
          else
          {
            if (!user.IsActive)
            {
              user.IsActive = true;
              session.SaveChanges();
            }
          }
        }
        else
        {
          // An absent or already inactive guest needs no write, so the method returns without
          // saving.
          if (user == null || !user.IsActive)
            return;

          log.Info("Disabling guest user");
          user.IsActive = false;
          session.SaveChanges();
        }
      }
    }
  }
}
