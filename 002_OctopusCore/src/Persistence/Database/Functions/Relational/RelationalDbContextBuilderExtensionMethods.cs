/*
 * Adds RelationalDbContextExtension to the options, replacing any existing instance through
 * AddOrUpdateExtension. The provider check requires UseSqlServer or another provider to be called
 * first; this extension itself reports IsDatabaseProvider as false, so it never satisfies the
 * check.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Octopus.Core.Persistence.Database.Functions.Relational;

public static class RelationalDbContextBuilderExtensionMethods
{
    public static DbContextOptionsBuilder AddRelationalFunctionSupport(
        this DbContextOptionsBuilder builder)
    {
        if (builder.Options.Extensions.All(e => !e.Info.IsDatabaseProvider))
            throw new InvalidOperationException(
                "Please register the database provider first (via 'UseSqlServer' or 'UseSqlite' etc).");

        ((IDbContextOptionsBuilderInfrastructure)builder).AddOrUpdateExtension(new RelationalDbContextExtension());
        return builder;
    }
}
