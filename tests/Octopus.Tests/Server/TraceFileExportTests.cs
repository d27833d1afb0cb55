/*
 * Exercises trace file export from end to end. A file-export tracer provider writes spans into a
 * tar of Zstandard-compressed JSON entries. The OTLP JSON serializer keeps the ids of remote
 * parents. The download handler returns a stream that can be disposed early. The delete handler
 * refuses callers whose update is vetoed. Each test builds its own temporary directory and its own
 * substitutes for state, access and path services, so no state is shared between tests.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.Text;
using CalvaDor.Infrastructure.OpenTelemetry;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Features.Configuration.OpenTelemetry.MessageContracts;
using Octopus.Core.Model.Server;
using Octopus.Core.Spaces;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.Core.Features.Telemetry.TraceFileExport.MessageContracts;
using Octopus.Core.Model.Configuration.OpenTelemetry;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Time;
using OpenTelemetry;
using OpenTelemetry.Resources;
using ZstdSharp;

namespace Octopus.Tests.Server;

public class TraceFileExportTests
{
    [Fact]
    public void Trace_file_export_writes_spans_that_read_back_with_the_shared_dictionary()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var stateProvider = Substitute.For<IOpenTelemetryTraceFileExportStateProvider>();
        // The Enabled state points the export at the temporary directory; the two numeric settings
        // are passed as they stand, and the test relies only on the directory.
        stateProvider.State.Returns(new OpenTelemetryTraceFileExportState.Enabled(new(100, 7, directory)));

        // The inner using disposes the activity first, and disposing the provider afterwards
        // flushes the finished span to disk, so the file exists once this block ends.
        using (OpenTelemetryPipeline.CreateFileExportTracerProvider(stateProvider))
        using (ActivitySources.Default.StartActivity("trace-file-export-test"))
        {
        }

        // Single() also asserts that the export produced exactly one tar archive in the directory.
        using var tar = new TarReader(File.OpenRead(Directory.GetFiles(directory, "*.tar").Single()));
        using var decompressor = new Decompressor();
        // Entries are compressed against a shared dictionary, so the decompressor must load that
        // same dictionary before the first read.
        decompressor.LoadDictionary(OtlpJsonFileExporterZstdDictionary.Value);
        using var entry = new DecompressionStream(tar.GetNextEntry()!.DataStream!, decompressor);
        var json = new StreamReader(entry, Encoding.UTF8).ReadToEnd();

        Assert.Contains("\"name\":\"trace-file-export-test\"", json);
    }

    [Fact]
    public void A_span_whose_parent_came_from_another_process_keeps_its_parent_span_id()
    {
        using var source = new ActivitySource("otlp-remote-parent-test");
        using var listener = new ActivityListener
        {
            ShouldListenTo = s => s == source,
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllDataAndRecorded
        };
        // StartActivity returns null unless a listener samples the source, so the listener is
        // registered before the activity starts.
        ActivitySource.AddActivityListener(listener);
        // isRemote marks the parent as coming from another process; the test checks that this flag
        // does not cause the parent span id to be dropped.
        var parent = new ActivityContext(ActivityTraceId.CreateRandom(), ActivitySpanId.CreateRandom(), ActivityTraceFlags.Recorded, isRemote: true);
        var activity = source.StartActivity("incoming-request", ActivityKind.Server, parent)!;
        activity.Stop();
        using var stream = new MemoryStream();

        OtlpJsonTraceSerializer.Serialize(new Batch<Activity>([activity], 1), Resource.Empty, new OtlpJsonTraceSerializer.ByteBuffer(), stream, null);

        Assert.Contains($"\"parentSpanId\":\"{parent.SpanId.ToHexString()}\"", Encoding.UTF8.GetString(stream.ToArray()));
    }

    [Fact]
    public async Task Trace_file_download_stream_can_be_disposed_before_it_is_read()
    {
        var telemetryDirectory = Directory.CreateTempSubdirectory().FullName;
        // The trace directory is derived from the telemetry directory, so the handler finds this
        // tar when it is given the same telemetry directory through the paths substitute.
        var traceDirectory = Directory.CreateDirectory(OpenTelemetryTraceFileExportOutputDirectory.GetFromTelemetryDirectory(telemetryDirectory)).FullName;
        using (var tar = new TarWriter(File.Create(Path.Combine(traceDirectory, "traces-1.tar"))))
        {
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "spans-1.jsonl.zst") { DataStream = new MemoryStream(new byte[] { 1, 2, 3 }) });
        }

        var accessChecker = Substitute.For<IAccessChecker<SystemReport>>();
        // Allowing view of the SystemReport document type in one partition lets the handler go on
        // to open the files.
        accessChecker.CanViewDocumentType().Returns(new[] { (Substitute.For<ISpacePartition>(), RestrictionResult.Allow()) });
        var paths = Substitute.For<IOctopusPaths>();
        paths.TelemetryDirectory.Returns(telemetryDirectory);
        var handler = new GetOpenTelemetryTraceFileExportDownloadBffRequestHandler(accessChecker, Substitute.For<Serilog.ILogger>(), DefaultClock.Instance, paths, new OpenTelemetryTraceFileExportNoPermissionsRequiredFeatureToggle());

        var response = await handler.Handle(new GetOpenTelemetryTraceFileExportDownloadBffRequest(), CancellationToken.None);

        // A client that drops the download disposes the stream before reading all of it.
        response.ContentStream!.Dispose();
    }

    [Fact]
    public async Task Deleting_trace_files_is_refused_to_a_caller_who_may_not_update_the_export_configuration()
    {
        var configuration = new OpenTelemetryTraceFileExportConfiguration();
        var store = Substitute.For<IReadOnlyDocumentStore<OpenTelemetryTraceFileExportConfiguration, string>>();
        store.GetAsync(OpenTelemetryTraceFileExportConfiguration.SingletonId, Arg.Any<CancellationToken>()).Returns(configuration);
        var accessChecker = Substitute.For<IAccessChecker<OpenTelemetryTraceFileExportConfiguration>>();
        // The veto on updating the singleton configuration read from the store is what the handler
        // must turn into UserDoesNotHaveAccessException.
        accessChecker.CanUpdate(configuration).Returns(RestrictionResult.Veto("Missing permission: ConfigureServer"));
        var paths = Substitute.For<IOctopusPaths>();
        paths.TelemetryDirectory.Returns(Directory.CreateTempSubdirectory().FullName);
        var handler = new DeleteOpenTelemetryTraceFilesBffCommandHandler(Substitute.For<Serilog.ILogger>(), store, accessChecker, paths);

        await Assert.ThrowsAsync<UserDoesNotHaveAccessException>(() => handler.Handle(new DeleteOpenTelemetryTraceFilesBffCommand(), CancellationToken.None));
    }
}
