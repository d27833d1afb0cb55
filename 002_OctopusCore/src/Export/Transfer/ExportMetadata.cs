/*
 * Empty record that satisfies the host's export metadata interface with no members.
 */
using CalvaDor.Extensibility.HostServices.Export;

namespace Octopus.Core.Export.Transfer;

public record ExportMetadata : IExportMetadata;
