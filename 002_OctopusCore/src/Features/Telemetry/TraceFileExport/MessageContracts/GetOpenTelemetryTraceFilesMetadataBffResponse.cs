/*
 * The size is always present, while the oldest timestamp is null when no trace file was counted.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Telemetry.TraceFileExport.MessageContracts;

[MessageContract]
public record GetOpenTelemetryTraceFilesMetadataBffResponse([Required] long SizeInBytes, DateTimeOffset? OldestFileTimestamp);
