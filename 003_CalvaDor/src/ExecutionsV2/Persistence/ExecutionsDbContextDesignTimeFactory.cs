/*
 * Lets EF Core design-time tooling, such as migration commands, construct an ExecutionsDbContext
 * through IDesignTimeDbContextFactory without going through the application's own setup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Persistence.Database.EntityFramework;
using Octopus.Core.Security.MasterKey;

namespace CalvaDor.ExecutionsV2.Persistence
{
    public class ExecutionsDbContextDesignTimeFactory : IDesignTimeDbContextFactory<ExecutionsDbContext>
    {
        public ExecutionsDbContext CreateDbContext(string[] args)
        {
            // SQL Server is chosen with no connection string, NoEncryption is supplied as the
            // master key encryption, and the warning about many internal service providers being
            // created is ignored.
            var optionsBuilder = new DbContextOptionsBuilder<ExecutionsDbContext>()
                              .ConfigureWarnings(warningsBuilder => warningsBuilder.Ignore(CoreEventId.ManyServiceProvidersCreatedWarning))
                              .UseSqlServer()
                              .UseMasterKeyEncryption(new NoEncryption());
            return new ExecutionsDbContext(optionsBuilder.Options);
        }
    }
}
