/*
 * Exercises parts of the relational storage layer without a database. It uses an EF Core model on
 * SQL Server options that only renders SQL text, checks how collection parameters expand in raw
 * SQL, and tests the Json.NET converters for version types and reference collections. Each test
 * builds its own input and checks the generated SQL, the parameter names or the values read back.
 */
using CalvaDor.MessageContracts;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using NuGet.Versioning;
using Octopus.Core.Persistence.Database.Functions.Relational;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Versioning;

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

    /// <summary>
    /// A minimal context that maps the two entity types to tables so a join between them can be
    /// translated. ToQueryString renders SQL without running the query, so the placeholder
    /// connection string is never used.
    /// </summary>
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
        // Relational function support is added to the SQL Server options before the hinted query
        // is rendered.
        using var context = new HintContext(new DbContextOptionsBuilder().UseSqlServer("Server=none").AddRelationalFunctionSupport().Options);

        var sql = context.Set<Row>().Join(context.Set<Link>(), r => r.Id, l => l.RowId, (r, l) => r)
            .WithQueryHints(QueryHint.Recompile)
            .ToQueryString();

        // The hint applies to the whole joined statement, so the rendered SQL must end with the
        // OPTION clause rather than carry it inside the join.
        Assert.EndsWith("OPTION (RECOMPILE)", sql.TrimEnd());
    }

    [Fact]
    public void A_collection_parameter_whose_key_has_an_at_sign_expands_to_the_sent_parameter_names()
    {
        // The key is written with a leading at sign, yet each expanded placeholder has only one:
        // @ids with two values becomes @ids_1 and @ids_2, numbered from one. The parameter
        // collection sends exactly those names.
        var values = new CommandParameterValues { { "@ids", new[] { "a", "b" } } };

        Assert.Equal("SELECT * FROM T WHERE Id IN (@ids_1, @ids_2)", values.PreprocessSql("SELECT * FROM T WHERE Id IN @ids"));
        Assert.Equal(new[] { "@ids_1", "@ids_2" }, values.ToSqlParameterCollection().Select(p => p.ParameterName));
    }

    [Fact]
    public void An_empty_collection_parameter_expands_to_an_empty_subquery_rather_than_empty_parentheses()
    {
        // With no values, the IN list becomes a subquery that returns no rows, because SQL Server
        // rejects IN followed by empty parentheses.
        var values = new CommandParameterValues { { "ids", Array.Empty<string>() } };

        Assert.Equal("SELECT * FROM T WHERE Id IN (SELECT NULL WHERE 1 = 0)", values.PreprocessSql("SELECT * FROM T WHERE Id IN @ids"));
    }

    /// <summary>
    /// Holds both version types next to a plain string, so each converter test can check that its
    /// own property is read and that Name is still read normally.
    /// </summary>
    public class WithVersions
    {
        public IVersion? Version { get; set; }
        public NuGetVersion? NuGetVersion { get; set; }
        public string? Name { get; set; }
    }

    [Fact]
    public void A_nuget_version_property_reads_back_its_own_value()
    {
        var read = JsonConvert.DeserializeObject<WithVersions>("{\"NuGetVersion\":\"1.2.3\",\"Name\":\"n\"}", new CustomNuGetVersionJsonConverter())!;

        Assert.Equal(new NuGetVersion("1.2.3"), read.NuGetVersion);
        Assert.Equal("n", read.Name);
    }

    [Fact]
    public void A_version_property_reads_back_its_own_value()
    {
        var read = JsonConvert.DeserializeObject<WithVersions>("{\"Version\":\"1.2.3\",\"Name\":\"n\"}", new CustomVersionJsonConverter())!;

        Assert.Equal("1.2.3", read.Version?.ToString());
        Assert.Equal("n", read.Name);
    }

    [Fact]
    public async Task A_reference_collection_cut_off_before_its_array_closes_fails_to_read()
    {
        // The JSON is cut off after the first element. Deserialization runs on a worker task and
        // is awaited with a ten-second limit, so a reader that kept waiting for the closing
        // bracket would end in a timeout rather than hang the test run.
        var reading = Task.Run(() => JsonConvert.DeserializeObject<ReferenceCollection>("[\"a\"", new UntypedReferenceCollectionJsonConverter()));

        await Assert.ThrowsAnyAsync<JsonException>(() => reading.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
