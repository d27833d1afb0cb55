/*
 * Gives Entity Framework Core a RelationalQueryableExtensionSqlGenerator on each Create call,
 * passing on the injected services.
 */
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Storage;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

public sealed class RelationalQueryableExtensionSqlGeneratorFactory(QuerySqlGeneratorDependencies dependencies,
    IRelationalTypeMappingSource typeMappingSource,
    ISqlServerSingletonOptions sqlServerSingletonOptions)
    : IQuerySqlGeneratorFactory
{
    public QuerySqlGenerator Create()
    {
        // A fresh generator matters because it collects query hints in an instance field.
        return new RelationalQueryableExtensionSqlGenerator(dependencies,
            typeMappingSource,
            sqlServerSingletonOptions);
    }
}
