/*
 * Tests the migrator's command-line entry point, its migrate command and its utilities: the
 * summary tree of counts, the parallel pipeline, the type binder, type name splitting and the
 * mediator. The help test redirects the console, so the class belongs to the Console collection.
 * Summary nodes keep a count at every level of a key path. Pipelines keep input order and raise
 * step exceptions when their results are read. The mediator refuses commands and yields nothing
 * for broadcasts.
 */
using CalvaDor.MessageContracts;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using Octopus.Migrator;
using Octopus.Migrator.Cli;
using Octopus.Migrator.Cli.Commands;
using Octopus.Migrator.ImportProcess;
using Octopus.Migrator.Pipeline;
using Octopus.Migrator.Util;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Internals.Options;
using Octopus.Shared.Startup;

namespace Octopus.Tests.Migrator;

[Collection("Console")]
public class MigratorTests
{
    [Fact]
    public async Task Migrator_start_answers_help_with_every_command_it_registers()
    {
        var output = new StringWriter();
        // Kept so the finally block can restore the original writer even if the run throws.
        var original = Console.Out;
        Console.SetOut(output);
        (int exitCode, Exception exception) result;
        try
        {
            // The logging configuration the migrator ships beside itself, which NLog finds there when it runs alone.
            NLog.LogManager.Configuration = new NLog.Config.XmlLoggingConfiguration(Path.Combine(AppContext.BaseDirectory, "Octopus.Migrator.dll.nlog"));
            Octopus.Migrator.Cli.Program.RegisterTinyTypeConverters();
            // Run reports the exit code and any exception as a tuple. Both are checked after the
            // console is restored.
            result = await new Octopus.Migrator.Cli.Program(new[] { "help" }).Run();
        }
        finally
        {
            Console.SetOut(original);
        }

        Assert.Null(result.exception);
        Assert.Equal(0, result.exitCode);
        // Help lists each command indented by two spaces and padded to 26 characters, followed by
        // a space before its description.
        foreach (var command in new[] { "export", "import", "migrate", "partial-export", "space-export", "space-import", "space-partial-export", "version" })
            Assert.Contains("  " + command.PadRight(26) + " ", output.ToString());
    }

    [Fact]
    public async Task Migrate_job_parses_its_options_then_refuses_the_old_backup_migration()
    {
        Octopus.Shared.Startup.ICommand command = new MigrateCommand(Substitute.For<IApplicationInstanceSelector>(), Substitute.For<Serilog.ILogger>(), Substitute.For<ILogFileOnlyLogger>());

        // Every option given is one the command accepts. The expected error comes after parsing,
        // when the command refuses the old backup migration.
        var error = await Assert.ThrowsAsync<Exception>(() => command.Start(
            new[] { "--file=backup.octobak", "--master-key=abc", "--dry-run", "--maxage=30", "--nologs" },
            Substitute.For<ICommandRuntime>(), new OptionSet(), CancellationToken.None));

        Assert.Contains("Migrations from Octopus 2.6 are no longer supported", error.Message);
    }

    [Fact]
    public void Summary_counts_every_node_on_an_incremented_path_and_unknown_paths_count_zero()
    {
        // Each Increment adds one at every node on its path: the root and Projects reach 3, Web
        // reaches 2 and Api reaches 1.
        var summary = new SummaryNode<string>().Increment("Projects", "Web").Increment("Projects", "Api").Increment("Projects", "Web");

        Assert.Equal(3, summary.CountOf());
        Assert.Equal(3, summary.CountOf("Projects"));
        Assert.Equal(2, summary.CountOf("Projects", "Web"));
        // A path through a missing node counts zero instead of throwing, whether the unknown key
        // comes first or later.
        Assert.Equal(0, summary.CountOf("Projects", "Nope"));
        Assert.Equal(0, summary.CountOf("Tenants", "Web"));
    }

    [Fact]
    public void Summary_with_sets_a_leaf_once_and_adds_it_to_its_ancestors()
    {
        // With sets Deploy to 4 and Create to 1 and adds both to Events and to the root, giving 5.
        var summary = new SummaryNode<string>().With(4, "Events", "Deploy").With(1, "Events", "Create");

        Assert.Equal(5, summary.CountOf());
        Assert.Equal(4, summary.CountOf("Events", "Deploy"));
        // Setting a leaf that already has a value throws instead of overwriting it or adding to
        // it.
        Assert.Throws<Exception>(() => summary.With(2, "Events", "Deploy"));
    }

    [Fact]
    public void Summaries_combine_by_key_and_compare_by_counts_whatever_the_insertion_order()
    {
        var a = new SummaryNode<string>().With(2, "Projects").With(1, "Tenants");
        var b = new SummaryNode<string>().With(3, "Projects").With(5, "Machines");

        // Counts add up per key: Projects 2 + 3 = 5, Tenants 1, Machines 5, and the root 2 + 1 + 3
        // + 5 = 11.
        var combined = a.Combine(b);

        Assert.Equal(11, combined.CountOf());
        Assert.Equal(5, combined.CountOf("Projects"));
        Assert.Equal(1, combined.CountOf("Tenants"));
        Assert.Equal(5, combined.CountOf("Machines"));
        // Equality ignores insertion order but compares every count. A summary with the same total
        // of 11, but with Projects at 4 and an extra Teams entry, is not equal.
        Assert.True(combined.Equals(new SummaryNode<string>().With(5, "Machines").With(1, "Tenants").With(5, "Projects")));
        Assert.False(combined.Equals(new SummaryNode<string>().With(5, "Machines").With(1, "Tenants").With(4, "Projects").With(1, "Teams")));
    }

    [Fact]
    public void Summary_text_pads_keys_with_dots_to_the_width_less_the_indent_and_skips_top_levels()
    {
        var summary = new SummaryNode<string>().With(2, "Projects", "Web");

        var nl = Environment.NewLine;
        // Each line is the indent, the key, dots and the count. The key plus its dots fills 50
        // less the indent: 8 + 40 = 48 at indent 2, and 3 + 43 = 46 at indent 4. The root itself
        // prints no line.
        Assert.Equal("  Projects" + new string('.', 40) + "2" + nl + "    Web" + new string('.', 43) + "2" + nl, summary.ToString());
        // Starting at level 1 skips the Projects line and prints only Web, at its usual indent.
        Assert.Equal("    Web" + new string('.', 43) + "2" + nl, summary.ToStringRecursive(1));
        // A limit of 0 prints nothing, so the result is an empty string.
        Assert.Equal("", summary.ToStringRecursive(0, limit: 0));
    }

    [Fact]
    public void Pipeline_runs_items_through_its_steps_in_order()
    {
        // The output must keep input order across both stages: 1 becomes "10" and 100 becomes
        // "1000".
        var result = Pipeline.Start(Enumerable.Range(1, 100), 5, CancellationToken.None)
            .Then(i => i * 10, 5)
            .Then(i => i.ToString(), 5)
            .ToList();

        Assert.Equal(Enumerable.Range(1, 100).Select(i => (i * 10).ToString()), result);
    }

    [Fact]
    public void Pipeline_step_failure_surfaces_when_the_results_are_read()
    {
        var pipeline = Pipeline.Start(Enumerable.Range(1, 10), 2, CancellationToken.None)
            .Then(i => i == 3 ? throw new InvalidOperationException("bad item") : i, 2);

        // The exception for item 3 is not raised when the pipeline is built but when ToList reads
        // the results. It arrives wrapped in an AggregateException that may be nested, so the
        // check flattens it first.
        var error = Assert.Throws<AggregateException>(() => pipeline.ToList());
        Assert.Contains(error.Flatten().InnerExceptions, e => e.Message == "bad item");
    }

    [Fact]
    public void Pipeline_segments_runs_of_equal_keys()
    {
        // A segment ends wherever the key, the first character, changes. a1 and a2 share a, b1
        // starts a new segment, and a3 starts another instead of joining the first.
        var segments = Pipeline.Start(new[] { "a1", "a2", "b1", "a3" }, 10, CancellationToken.None)
            .SegmentParallel(s => s[0], 10, 10)
            .Select(segment => string.Join(",", segment))
            .ToList();

        Assert.Equal(new[] { "a1,a2", "b1", "a3" }, segments);
    }

    [Fact]
    public void Type_binder_maps_registered_old_names_and_leaves_others_to_the_default_binder()
    {
        var binder = new TypeConversionBinder();
        // Maps the old assembly and type name pair to Uri. Pairs that are not registered fall
        // through to the default binding.
        binder.RegisterTypeConversion("Old.Assembly", "Old.Namespace.Thing", typeof(Uri));

        Assert.Equal(typeof(Uri), binder.BindToType("Old.Assembly", "Old.Namespace.Thing"));
        Assert.Equal(typeof(string), binder.BindToType(typeof(string).Assembly.FullName!, "System.String"));
    }

    [Theory]
    [InlineData("System.String, mscorlib", "System.String", "mscorlib")]
    [InlineData("List`1[[A, B]], System.Collections", "List`1[[A, B]]", "System.Collections")]
    [InlineData("Plain.Type", "Plain.Type", null)]
    public void Type_name_splits_at_the_first_comma_outside_brackets(string fullName, string typeName, string? assemblyName)
    {
        // Splits at the first comma outside square brackets, so the comma inside [[A, B]] stays in
        // the type name. When there is no comma, the assembly is null.
        ReflectionUtils.SplitFullyQualifiedTypeName(fullName, out var type, out var assembly);
        Assert.Equal(typeName, type);
        Assert.Equal(assemblyName, assembly);
    }

    [Fact]
    public async Task Migrator_mediator_refuses_commands_on_the_task_and_answers_broadcasts_with_nothing()
    {
        var mediator = new MigratorMediator();

        // The call must return a task without throwing. The NotImplementedException appears only
        // when that task is awaited.
        var pending = mediator.Do(new DisableScheduledJobCommand(), CancellationToken.None);
        await Assert.ThrowsAsync<NotImplementedException>(() => pending);

        var answers = new List<object>();
        // The broadcast returns an async stream that ends without yielding any item.
        await foreach (var answer in mediator.BroadcastRequest(Substitute.For<IBroadcastRequestStub>(), CancellationToken.None))
            answers.Add(answer);
        Assert.Empty(answers);
    }

    /// <summary>
    /// Declared only so a broadcast request type can be substituted in the mediator test.
    /// </summary>
    public interface IBroadcastRequestStub : IBroadcastRequest<IBroadcastRequestStub, object>
    {
    }
}
