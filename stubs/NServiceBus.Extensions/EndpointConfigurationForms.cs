// Stand-in for the NServiceBus 8+ endpoint configuration members that the served NServiceBus 7.0.1 lacks (token-taking callbacks, OpenTelemetry, file-system scanning switch): written from this program's calls.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using NServiceBus.Configuration.AdvancedExtensibility;
using NServiceBus.Faults;
using NServiceBus.Pipeline;

namespace NServiceBus
{
    public static class EndpointConfigurationForms
    {
        /// <summary>
        /// The later form of the critical error action, which is also handed a token. 7.0.1 never
        /// cancels the action, so the token given is CancellationToken.None.
        /// </summary>
        public static void DefineCriticalErrorAction(this EndpointConfiguration endpointConfiguration, Func<ICriticalErrorContext, CancellationToken, Task> onCriticalError)
        {
            ArgumentNullException.ThrowIfNull(onCriticalError);
            endpointConfiguration.DefineCriticalErrorAction(context => onCriticalError(context, CancellationToken.None));
        }

        /// <summary>
        /// The later form of the error-queue notification. 7.0.1 raises its endpoint's
        /// Notifications.Errors.MessageSentToErrorQueue event instead, whose handler runs the
        /// callback to its end; 7.0.1 never cancels it, so the token given is CancellationToken.None.
        /// </summary>
        public static RetryFailedSettings OnMessageSentToErrorQueue(this RetryFailedSettings settings, Func<FailedMessage, CancellationToken, Task> notificationCallback)
        {
            ArgumentNullException.ThrowIfNull(notificationCallback);
            settings.GetSettings().Get<Notifications>().Errors.MessageSentToErrorQueue +=
                (_, failed) => notificationCallback(failed, CancellationToken.None).GetAwaiter().GetResult();
            return settings;
        }

        /// <summary>
        /// Traces every incoming message: each one is processed inside an activity of the
        /// "NServiceBus.Core" activity source (a consumer activity named "process message", tagged
        /// with the message id and the endpoint's queue address), and each one gets the
        /// IncomingPipelineMetricTags that the later pipeline steps add their tags to.
        /// </summary>
        public static void EnableOpenTelemetry(this EndpointConfiguration endpointConfiguration)
        {
            endpointConfiguration.Pipeline.Register(
                "NServiceBusOpenTelemetry",
                new IncomingMessageActivityBehavior(),
                "Starts an OpenTelemetry activity for each incoming message and holds its metric tags");
        }

        sealed class IncomingMessageActivityBehavior : Behavior<IIncomingPhysicalMessageContext>
        {
            static readonly ActivitySource Source = new("NServiceBus.Core");

            public override async Task Invoke(IIncomingPhysicalMessageContext context, Func<Task> next)
            {
                context.Extensions.Set(new IncomingPipelineMetricTags());

                using var activity = Source.StartActivity("process message", ActivityKind.Consumer);
                if (activity != null)
                {
                    activity.SetTag("nservicebus.message_id", context.MessageId);
                    if (context.Message.Headers.TryGetValue(Headers.ReplyToAddress, out var replyTo))
                        activity.SetTag("nservicebus.reply_to_address", replyTo);
                }

                try
                {
                    await next().ConfigureAwait(false);
                }
                catch (Exception exception) when (activity != null)
                {
                    activity.SetStatus(ActivityStatusCode.Error, exception.Message);
                    throw;
                }
            }
        }
    }

    public static class AssemblyScannerConfigurationForms
    {
        static readonly ConditionalWeakTable<AssemblyScannerConfiguration, StrongBox<bool>> ScanFileSystem = new();

        extension(AssemblyScannerConfiguration scanner)
        {
            /// <summary>
            /// The later switch for scanning assembly files on disk (on by default). 7.0.1 always
            /// scans the files in the base directory; switching this off keeps the scan to loaded
            /// assemblies by turning app-domain scanning on and excluding every assembly file in
            /// the base directory that is not loaded yet.
            /// </summary>
            public bool ScanFileSystemAssemblies
            {
                get => !ScanFileSystem.TryGetValue(scanner, out var box) || box.Value;
                set
                {
                    ScanFileSystem.AddOrUpdate(scanner, new StrongBox<bool>(value));
                    if (value)
                        return;

                    scanner.ScanAppDomainAssemblies = true;
                    var loaded = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => !a.IsDynamic)
                        .Select(a => a.GetName().Name)
                        .Where(name => name != null)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    var notLoaded = Directory.EnumerateFiles(baseDirectory, "*.dll")
                        .Concat(Directory.EnumerateFiles(baseDirectory, "*.exe"))
                        .Select(Path.GetFileName)
                        .Where(file => file != null && !loaded.Contains(Path.GetFileNameWithoutExtension(file)))
                        .ToArray();
                    if (notLoaded.Length > 0)
                        scanner.ExcludeAssemblies(notLoaded!);
                }
            }
        }
    }
}
