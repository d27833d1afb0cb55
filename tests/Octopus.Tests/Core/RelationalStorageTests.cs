using Microsoft.EntityFrameworkCore;
using Octopus.Core.Persistence.Database.Functions.Relational;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

namespace Octopus.Tests.Core;

public class RelationalStorageTests
{
    public class Row
    {
        public string Id { get; set; } = "";
    }

    public class Link
    {
        public string Id { get; set; } = "";
        public string RowId { get; set; } = "";
    }

    sealed class HintContext(DbContextOptions options) : DbContext(options)
    {
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Row>().ToTable("Row");
            modelBuilder.Entity<Link>().ToTable("Link");
        }
    }

    [Fact]
    public void Query_hints_on_a_joined_query_end_the_sql_with_an_option_clause()
    {
        using var context = new HintContext(new DbContextOptionsBuilder().UseSqlServer("Server=none").AddRelationalFunctionSupport().Options);

        var sql = context.Set<Row>().Join(context.Set<Link>(), r => r.Id, l => l.RowId, (r, l) => r)
            .WithQueryHints(QueryHint.Recompile)
            .ToQueryString();

        Assert.EndsWith("OPTION (RECOMPILE)", sql.TrimEnd());
    }
}
