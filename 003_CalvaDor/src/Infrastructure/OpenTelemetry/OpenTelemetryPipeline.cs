#nullable enable
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Linq;
using Grpc.Core;
using Autofac;
using Microsoft.AspNetCore.Http;
using Nito.Disposables;
using OpenTelemetry;
using OpenTelemetry.Context.Propagation;
using OpenTelemetry.Exporter;
using OpenTelemetry.Instrumentation.AspNetCore;
using OpenTelemetry.Instrumentation.Http;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Features.Configuration.OpenTelemetry;
using Octopus.Core.Util;
using Octopus.Core.Versioning;
using Octopus.Diagnostics.Database;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Logging;
using Octopus.Node;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web;
using CalvaDor.Extensibility.Web.Extensions;
using OpenTelemetry.Resources;
using Serilog;

namespace CalvaDor.Infrastructure.OpenTelemetry
{
	public static class OpenTelemetryPipeline
	{
		static readonly Lock TracerProviderCountLock = new();
		static int tracerProviderCount;
		static DisposableCollection? staticTracingComponents;

		public sealed class TracerProviderWrapper : IDisposable
		{
			bool disposed;
			public TracerProviderWrapper(TracerProvider tracerProvider)
			{
				TracerProvider= tracerProvider;
			}

			public TracerProvider TracerProvider { get; }

			public void Dispose()
			{
				// This takes the same lock as BuildCommonTracerProvider, so a teardown at zero
				// can't interleave with a new provider starting up the shared hooks.
				using (TracerProviderCountLock.EnterScope())
				{
					// Repeated Dispose calls return here, so each wrapper lowers the count only
					// once and the count can't go below the number of live wrappers.
					if (disposed) return;

					TracerProvider.Dispose();
					tracerProviderCount--;
					if (tracerProviderCount == 0)
					{
						// no more exporter running; Dispose to clear up
						staticTracingComponents?.Dispose();
						staticTracingComponents = null;
					}
					disposed = true;
				}
			}
		}

		public static RunningOpenTelemetryPipeline Start(ResilientExecutionsForceSampleFeatureToggle resilientExecutionsForceSampleFeatureToggle)
		{
			var otelTraceConfiguration = OtelExporterConfiguration.ReadTracesConfigurationFromEnvironment();
			if (otelTraceConfiguration == null)
			{
				Log.Verbose("No OpenTelemetry trace export destination configured, tracing is disabled");
				// Metrics still start even when no trace destination is set.
				return CreateOtelPipelineWithoutTracing();
			}

			return CreateOtelPipeline(otelTraceConfiguration, resilientExecutionsForceSampleFeatureToggle);
		}

		private static RunningOpenTelemetryPipeline CreateOtelPipeline(OtelExporterConfiguration otelTraceConfiguration, ResilientExecutionsForceSampleFeatureToggle resilientExecutionsForceSampleFeatureToggle)
		{
			var cachedOpenTelemetryForceSampleToggle = new CachedOpenTelemetryForceSampleToggle();
			var tracerProviderWrapper = CreateOtlpTracerProvider(cachedOpenTelemetryForceSampleToggle, resilientExecutionsForceSampleFeatureToggle, otelTraceConfiguration);
			var meterProvider = CreateMeterProvider();
			// The wrapper is null when tracer setup failed; the pipeline then runs metrics only.
			return new RunningOpenTelemetryPipeline(tracerProviderWrapper, meterProvider, cachedOpenTelemetryForceSampleToggle);
		}

		private static RunningOpenTelemetryPipeline CreateOtelPipelineWithoutTracing()
		{
			// Metrics should run whether tracing is enabled or not
			var cachedOpenTelemetryForceSampleToggle = new CachedOpenTelemetryForceSampleToggle();
			var meterProvider = CreateMeterProvider();
			// The pipeline is created with no tracer, so Dispose only disposes the meter provider.
			return new RunningOpenTelemetryPipeline(null, meterProvider, cachedOpenTelemetryForceSampleToggle);
		}

		static void ConfigureResource(ResourceBuilder resourceBuilder)
		{
			resourceBuilder
				.AddService("CalvaDor", serviceVersion: typeof(OpenTelemetryPipeline).Assembly.GetInformationalVersion())
				.AddDetector(new CloudAttributesResourceDetector());
		}

		static TracerProviderWrapper? CreateOtlpTracerProvider(CachedOpenTelemetryForceSampleToggle cachedOpenTelemetryForceSampleToggle, ResilientExecutionsForceSampleFeatureToggle resilientExecutionsForceSampleFeatureToggle, OtelExporterConfiguration otelTraceConfiguration)
		{
			try
			{
				var builder = Sdk.CreateTracerProviderBuilder()
					.AddProcessor(new ForceSampleSpanProcessor(cachedOpenTelemetryForceSampleToggle))
					.AddProcessor(new ForceSampleResilientPipelineActivitiesProcessor(resilientExecutionsForceSampleFeatureToggle))
					.ConfigureResource(ConfigureResource)

					// trace Octopus source
					.AddSource(ActivitySources.DesiredActivitySourceMatchers);

				// An endpoint that isn't a valid URI throws here, and the catch below disables
				// tracing instead of failing startup.
				var endpointUri = new Uri(otelTraceConfiguration.Endpoint);
				var headers = otelTraceConfiguration.Headers;

				builder.AddOtlpExporter(options =>
				{
					options.Endpoint = endpointUri;
					// A null Headers value leaves the exporter without extra headers.
					options.Headers = headers?.OriginalEnvironmentVariableValue;
					options.Protocol = OtlpExportProtocol.HttpProtobuf;
				});

				Log.Verbose("Sending OpenTelemetry {Signal} to {Host} using {Protocol}", "Traces", endpointUri.Host, OtlpExportProtocol.HttpProtobuf);

				return BuildCommonTracerProvider(builder);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Failed to enable OpenTelemetry - tracing is disabled");
				return null;
			}
		}

		public static TracerProviderWrapper? CreateFileExportTracerProvider(IOpenTelemetryTraceFileExportStateProvider stateProvider)
		{
			try
			{
				var builder = Sdk.CreateTracerProviderBuilder()
					.ConfigureResource(ConfigureResource)
					.AddSource(ActivitySources.DesiredActivitySourceMatchers);

				// The batch processor exports off the calling thread, so slow file writes don't
				// hold up the traced work.
				builder.AddProcessor(new BatchActivityExportProcessor(new OtlpJsonFileExporter(stateProvider)));

				Log.Verbose("Sending OpenTelemetry {Signal} to {Exporter}", "Traces", typeof(OtlpJsonFileExporter));

				return BuildCommonTracerProvider(builder);
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Failed to enable OpenTelemetry trace file export pipeline - trace file export is disabled");
				return null;
			}
		}

		static MeterProvider CreateMeterProvider()
		{
			var meterProviderBuilder = Sdk.CreateMeterProviderBuilder();

			meterProviderBuilder.ConfigureResource(b =>
			{
				b.AddService("CalvaDor");
			});

			// Capture the two well known Octopus meters
			// This should extend as we add more Meters to our workloads
			meterProviderBuilder.AddMeter("CalvaDor");
			meterProviderBuilder.AddMeter("Microsoft.SemanticKernel*");

			// The toggle is read once, when the provider is built; changing it later has no effect
			// until the pipeline is built again.
			var isNServicebusMetricsEnabled = new EnableNServiceBusMetricsFeatureToggle().IsEnabled;
			if (isNServicebusMetricsEnabled)
			{
				meterProviderBuilder.AddMeter("NServiceBus.Core.Pipeline.Incoming");
			}

			var otelMetricsConfiguration = OtelExporterConfiguration.ReadMetricsConfigurationFromEnvironment();
			// With no metrics destination the meters are still collected, but no exporter is added
			// here.
			if (otelMetricsConfiguration != null)
			{
				var endpointUri = new Uri(otelMetricsConfiguration.Endpoint);
				var headers = otelMetricsConfiguration.Headers;

				meterProviderBuilder.AddOtlpExporter(options =>
				{
					options.Endpoint = endpointUri;
					options.Headers = headers?.OriginalEnvironmentVariableValue;
					options.Protocol = OtlpExportProtocol.HttpProtobuf;
				});

				Log.Verbose("Sending OpenTelemetry {Signal} to {Host} using {Protocol}", "Metrics", endpointUri.Host, OtlpExportProtocol.HttpProtobuf);
			}

			var meterProvider = meterProviderBuilder.Build();
			return meterProvider;
		}

		static TracerProviderWrapper BuildCommonTracerProvider(TracerProviderBuilder builder)
		{
			if (AutomaticExceptionProcessorEnvironmentVariable.IsEnabled)
			{
				// must come before setting Span IDs in order to enable the usage of an explicit parent span ID as the span ID of the exception span
				builder.AddProcessor(new AutomaticExceptionProcessor());
			}

			// The lock covers the whole count check, the shared setup and the build, so two
			// callers can't both see a count of zero and each start the shared listeners and
			// propagators.
			using var _ = TracerProviderCountLock.EnterScope();
			TracerProvider tracerProvider;
			try
			{
				// Only the first provider, with none yet alive, sets up the shared hooks; later
				// providers reuse them, and the last wrapper to be disposed tears them down.
				if (tracerProviderCount == 0)
				{
					// these need to only run once, no matter how many TracerProviders are created

					staticTracingComponents = [];

					// prevent the setting of parent IDs on activities
					Sdk.SetDefaultTextMapPropagator(new CompositeTextMapPropagator(
					[
						new DisableInboundTracePropagator(),
						new DisableInboundBaggagePropagator()
					]));

					var spanIdAssignmentActivityListener = ActivityExtensionMethods.SetupSpanIdAssignmentActivityListener();
					staticTracingComponents.Add(spanIdAssignmentActivityListener);
					var addContextTagsActivityListener = AddContextTagsActivityListener.Start();
					staticTracingComponents.Add(addContextTagsActivityListener);

					if (AutomaticExceptionProcessorEnvironmentVariable.IsEnabled)
					{
						AutomaticExceptionProcessor.Enable();
						staticTracingComponents.Add(new AnonymousDisposable(() => AutomaticExceptionProcessor.Disable()));
					}

					// Enable model diagnostics with sensitive data.
					AppContext.SetSwitch("Microsoft.SemanticKernel.Experimental.GenAI.EnableOTelDiagnosticsSensitive", true);
					staticTracingComponents.Add(new AnonymousDisposable(() => AppContext.SetSwitch("Microsoft.SemanticKernel.Experimental.GenAI.EnableOTelDiagnosticsSensitive", false)));

					try
					{
						// This separate provider holds the ASP.NET Core, HttpClient and database
						// instrumentation, so those spans are produced once however many exporting
						// providers are created; it is disposed along with the other shared
						// components.
						var tp = Sdk.CreateTracerProviderBuilder()
							.ConfigureResource(ConfigureResource)
							.AddAspNetCoreInstrumentation(options =>
							{
								options.RecordException = true;

								// don't trace /metrics requests, this makes diagnostics harder to review with spamming traffic from otel collector
								options.Filter = httpContext =>
								{
									var httpRequest = httpContext.Request;

									// Only GET requests to exactly "/metrics" are skipped; other
									// methods or paths on that route are still traced.
									if (httpRequest is { Method: "GET" }
									    && httpRequest.Path.Value == "/metrics"
									    )
									{
										return false;
									}

									// The exact match means a content type with a suffix, such as
									// "application/grpc+proto", is not treated as gRPC here and
									// gets traced.
									if (httpContext.Request.Headers.ContentType == "application/grpc")
									{
										// Request is gRPC
										var path = httpContext.Request.Path.ToString();
										// Unary gRPC calls and paths the resolver doesn't
										// recognise are still traced; only the three streaming
										// kinds are skipped.
										if (GrpcMethodTypeResolver.TryGetMethodType(path, out var methodType)
										    && methodType is MethodType.ClientStreaming or MethodType.DuplexStreaming or MethodType.ServerStreaming)
										{
											// Filter out gRPC streaming methods
											// These methods also have custom instrumentation to manipulate activities
											// We're currently not using these methods, so we can filter them out for now
											// First, to reduce noise in datadog
											// And second to allow our custom instrumented spans to have some meaning in datadog
											return false;
										}
									}

									return true;
								};

								// the SignalR negotiate request sets the X-Http-Method-Override value to GET,
								// which overrides the POST span with a GET span, which makes signalr spans impossible to distinguish
								// keep the original POST operation on the span if the X-Http-Method-Override is set, so retain context in this situation

								options.EnrichWithHttpRequest = (activity, request) =>
								{
									// The override replaces the method tag only on POST requests
									// with a non-empty header, so the span keeps the original
									// request shape and the header value is added as context.
									if (request.Method == HttpMethods.Post)
									{
										var methodOverride = request.Headers["X-Http-Method-Override"].ToString();
										if (!string.IsNullOrEmpty(methodOverride))
										{
											// tag: http.request.method
											activity.SetTag("http.request.method", methodOverride);
										}
									}
								};

								options.EnrichWithHttpResponse = (activity, response) =>
								{
									// For example "/api/{id:int}/x" becomes "/api/{id}/x", so span
									// names match whatever route constraints are used.
									activity.DisplayName = RouteSimplifier.Simplify(activity.DisplayName);
								};
							})
							.AddHttpClientInstrumentation(options =>
							{
								options.RecordException = true;

								options.FilterHttpRequestMessage = request =>
								{
									// This is a prefix match, so clef content types with
									// parameters or suffixes are filtered too.
									if (request.Headers.TryGetValues("Content-Type", out var contentTypes)
									    && contentTypes.Any(t => t.StartsWith("application/vnd.serilog.clef")))
									{
										// don't trace outgoing clef requests, this makes diagnostics harder to review with lots of mentions of Serilog.Sinks.Http.Durable
										// these can be seen from the other side (Octopus.Client)
										return false;
									}

									if (request.Method == HttpMethod.Post && request.RequestUri?.PathAndQuery == "/api/events/raw")
									{
										// exclude calls to Seq to not pollute our traces with them as the calvador itself will report these events to Seq
										// as soon as the ingestion endpoint begins to support raw OTLP ingestion this shouldn't be needed anymore
										return false;
									}

									return true;
								};
							})
							.AddInstrumentation<CustomInstrumentation>(_ =>
							{
								var result = new CustomInstrumentation(listener => listener.Name switch
								{
									"SqlClientDiagnosticListener" => new SqlClientDiagnosticListener(),
									"Microsoft.EntityFrameworkCore" => new EntityFrameworkCoreDiagnosticListener(),
									_ => null
								});

								result.Initialise();

								return result;
							})
							.Build();

						staticTracingComponents.Add(tp);
					}
					catch
					{
						// Shared components are cleared before the rethrow, so the outer catch
						// finds them null and the next attempt starts again from a count of zero.
						staticTracingComponents.Dispose(); // don't allow a failure in setting up static components to fail TracerProvider creation
						staticTracingComponents = null;
						throw;
					}
				}

				// If this build throws, the count is not raised, so a failed provider never keeps
				// the shared components alive.
				tracerProvider = builder.Build();
			}
			catch
			{
				// The count is still zero only when this call created the shared components
				// itself; when other providers exist they still depend on them, so they are left
				// running.
				if (tracerProviderCount == 0)
				{
					// dispose of static tracing components if the TracerProvider did not create successfully
					staticTracingComponents?.Dispose();
					staticTracingComponents = null;
				}

				throw;
			}

			// The count is raised only after a successful build, so it always equals the number of
			// live wrappers that have not been disposed.
			tracerProviderCount++;

			return new TracerProviderWrapper(tracerProvider);
		}
	}

	public class RunningOpenTelemetryPipeline : IDisposable
	{
		private OpenTelemetryPipeline.TracerProviderWrapper? tracerProviderWrapper;
		private MeterProvider meterProvider;
		private CachedOpenTelemetryForceSampleToggle? forceSampleToggle;

		public RunningOpenTelemetryPipeline(OpenTelemetryPipeline.TracerProviderWrapper? tracerProviderWrapper, MeterProvider meterProvider, CachedOpenTelemetryForceSampleToggle forceSampleToggle)
		{
			this.tracerProviderWrapper = tracerProviderWrapper;
			this.meterProvider = meterProvider;
			this.forceSampleToggle = forceSampleToggle;
		}

		/// <summary>
		/// The constructor always gets a non-null toggle, so this never returns null.
		/// </summary>
		public CachedOpenTelemetryForceSampleToggle ForceSampleToggle => forceSampleToggle!;

		public void Dispose()
		{
			// The tracer is disposed before the meter provider; through the wrapper this also
			// lowers the shared provider count.
			tracerProviderWrapper?.Dispose();
			meterProvider.Dispose();
		}
	}

	static partial class RouteSimplifier
	{
		/// <summary>
		/// The lazy ".*?" stops at the first closing brace, so each "{name:constraint}" segment is
		/// replaced on its own.
		/// </summary>
		[System.Text.RegularExpressions.GeneratedRegex(@"\{(\w+):.*?\}")]
		internal static partial System.Text.RegularExpressions.Regex GetRegex();

		public static string Simplify(string path)
		{
			return GetRegex().Replace(path, "{$1}");
		}
	}

	class DisableInboundTracePropagator : TraceContextPropagator
	{
		public override PropagationContext Extract<T>(PropagationContext currentContext, T carrier, Func<T, string, IEnumerable<string>> getter)
		{
			// Returning an empty context drops any trace parent arriving on a request, so server
			// spans always start a new trace.
			return new PropagationContext(default, default);
		}
	}

	class DisableInboundBaggagePropagator : BaggagePropagator
	{
		public override PropagationContext Extract<T>(PropagationContext currentContext, T carrier, Func<T, string, IEnumerable<string>> getter)
		{
			// Baggage from inbound requests is dropped for the same reason as the trace parent.
			return new PropagationContext(default, default);
		}
	}
}
