using System.Formats.Tar;
using System.Text;
using CalvaDor.Infrastructure.OpenTelemetry;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Features.Telemetry.TraceFileExport;
using Octopus.Diagnostics.OpenTelemetry;
using ZstdSharp;

namespace Octopus.Tests.Server;

public class TraceFileExportTests
{
    [Fact]
    public void Trace_file_export_writes_spans_that_read_back_with_the_shared_dictionary()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var stateProvider = Substitute.For<IOpenTelemetryTraceFileExportStateProvider>();
        stateProvider.State.Returns(new OpenTelemetryTraceFileExportState.Enabled(new(100, 7, directory)));

        using (OpenTelemetryPipeline.CreateFileExportTracerProvider(stateProvider))
        using (ActivitySources.Default.StartActivity("trace-file-export-test"))
        {
        }

        using var tar = new TarReader(File.OpenRead(Directory.GetFiles(directory, "*.tar").Single()));
        using var decompressor = new Decompressor();
        decompressor.LoadDictionary(OtlpJsonFileExporterZstdDictionary.Value);
        using var entry = new DecompressionStream(tar.GetNextEntry()!.DataStream!, decompressor);
        var json = new StreamReader(entry, Encoding.UTF8).ReadToEnd();

        Assert.Contains("\"name\":\"trace-file-export-test\"", json);
    }
}
