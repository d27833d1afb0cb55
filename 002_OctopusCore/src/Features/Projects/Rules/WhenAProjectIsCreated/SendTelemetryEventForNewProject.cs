/*
 * When a project is created, this handler finds the earliest Created audit event for that project
 * and loads the stored project, then posts one project-created analytics event to the Amplitude
 * service. The audit event supplies the user and project ids. The project supplies whether it came
 * from a template and whether that template's upgrade constraint is prerelease. Any failure inside
 * the try, including a missing event or project, is logged as a warning and swallowed, so a
 * telemetry problem does not fail the message handling.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using Serilog;
using ProjectId = CalvaDor.MessageContracts.Features.Projects.ProjectId;

namespace Octopus.Core.Features.Projects.Rules.WhenAProjectIsCreated
{
    [Endpoint("MessageBusEndpoint")]
    public class SendTelemetryEventForNewProject : IEventuallyHandleEvent<ProjectCreatedEvent>
    {
        private readonly IAmplitudeAnalyticsService analyticsService;
        private readonly IReadOnlyDocumentStore<Event, string> eventStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        private readonly ILogger logger;
        private readonly IClock clock;

        public SendTelemetryEventForNewProject(
            IAmplitudeAnalyticsService analyticsService,
            IReadOnlyDocumentStore<Event, string> eventStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            ILogger logger,
            IClock clock)
        {
            this.analyticsService = analyticsService;
            this.eventStore = eventStore;
            this.projectStore = projectStore;
            this.logger = logger;
            this.clock = clock;
        }

        public async Task Handle(ProjectCreatedEvent projectCreatedEvent,
            CancellationToken cancellationToken)
        {
            try
            {
                // Ordering by AutoId picks the lowest-numbered Created event for the project, so
                // if several exist, the first one recorded supplies the user id.
                var evt = await eventStore.Query()
                    .Where(e => e.ProjectId == projectCreatedEvent.ProjectId)
                    .Where(e => e.Category == EventCategory.Created)
                    .OrderBy(e => e.AutoId)
                    .FirstOrDefaultAsync(cancellationToken);

                // Throwing here only sends control to the catch below, where the missing event is
                // logged rather than propagated.
                if (evt == null)
                {
                    throw new Exception("Could not find the project created event");
                }
                
                var project = await projectStore.GetOrNullAsync(projectCreatedEvent.ProjectId.Value, cancellationToken);
                if (project == null)
                {
                    throw new Exception("Could not find the created project");
                }
                
                // Template use means ProjectTemplateDetails is non-null. Prerelease is read from
                // its upgrade constraint and falls back to false when there are no template
                // details. The timestamp is the clock's current UTC time, not the audit event's
                // time.
                await this.analyticsService.PostBackendEvents(
                    new ProjectCreatedAnalyticsEvent(
                            evt.UserId,
                            evt.ProjectId,
                            project.ProjectTemplateDetails != null,
                            project.ProjectTemplateDetails?.UpgradeConstraint.IsPrerelease() ?? false,
                            clock.GetUtcTime())
                        .AsList(),
                    cancellationToken);
            }
            catch (Exception ex)
            {
                // Catching Exception also catches cancellation, so a cancelled handle is logged as
                // a warning instead of being rethrown.
                logger.Warning(ex, "Failed to send telemetry event");
            }
        }
    }
}
