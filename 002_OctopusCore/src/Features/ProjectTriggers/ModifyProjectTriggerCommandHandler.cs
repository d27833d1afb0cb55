/*
 * Modifies a stored project trigger in a fixed order: it validates the command, loads the trigger
 * by id, changes it in memory, saves it, publishes a modified event with the current user's id,
 * and returns a resource built from the saved trigger. ChangeProjectTrigger compares the command's
 * filter and action kinds with the runtime types of the stored ones. When the kind differs it
 * builds a replacement, and when it matches it applies the command onto the existing object. The
 * trigger's last-run record is reset when the filter kind changes, when a schedule filter's
 * settings change, or when a disabled trigger is enabled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Features.ProjectTriggers.Mapping;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Features.ProjectTriggers.Validation;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Resources.Triggers.Events;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Mediator;
using Newtonsoft.Json;

namespace Octopus.Core.Features.ProjectTriggers
{
    public class ModifyProjectTriggerCommandHandler : IHandleCommand<ModifyProjectTriggerCommand, ModifyProjectTriggerResponse>
    {
        /// <summary>
        /// Maps each filter kind a command can carry to the model class it produces. The result is
        /// compared with the stored filter's runtime type to choose between replacing and patching.
        /// A kind missing here makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<TriggerFilterType, Type> FilterTypeToModelTypeMap = new Dictionary<TriggerFilterType, Type>
        {
            {TriggerFilterType.DailySchedule, typeof(DailyScheduledTriggerFilter)},
            {TriggerFilterType.DaysPerWeekSchedule, typeof(DaysPerWeekScheduledTriggerFilter)},
            {TriggerFilterType.CronExpressionSchedule, typeof(CronScheduledTriggerFilter)},
            {TriggerFilterType.DaysPerMonthSchedule, typeof(DaysPerMonthScheduledTriggerFilter)},
            {TriggerFilterType.OnceDailySchedule, typeof(OnceDailyScheduledTriggerFilter)},
            {TriggerFilterType.ContinuousDailySchedule, typeof(ContinuousDailyScheduledTriggerFilter)},
            {TriggerFilterType.MachineFilter, typeof(MachineFilter)},
            {TriggerFilterType.FeedFilter, typeof(FeedFilter)},
            {TriggerFilterType.GitFilter, typeof(GitFilter)}
        };

        /// <summary>
        /// Same role as the filter map, for actions. A kind missing here also throws from the
        /// indexer in ChangeProjectTrigger.
        /// </summary>
        static readonly Dictionary<TriggerActionType, Type> ActionTypeToModelTypeMap = new Dictionary<TriggerActionType, Type>
        {
            {TriggerActionType.AutoDeploy, typeof(AutoDeployAction)},
            {TriggerActionType.RunRunbook, typeof(RunRunbookAction)},
            {TriggerActionType.DeployLatestRelease, typeof(DeployLatestReleaseAction)},
            {TriggerActionType.DeployNewRelease, typeof(DeployNewReleaseAction)},
            {TriggerActionType.DeployLatestReleaseToEnvironment, typeof(DeployLatestReleaseToEnvironmentAction)},
            {TriggerActionType.CreateRelease, typeof(CreateReleaseAction)}
        };

        readonly IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore;
        readonly ICreateProjectTriggerResourceFromProjectTrigger resourceCreator;
        readonly TriggerCommandValidationRunner triggerValidationRunner;
        readonly IOctopusPrincipalProvider octopusPrincipalProvider;
        readonly IMediator mediator;

        public ModifyProjectTriggerCommandHandler(ICreateProjectTriggerResourceFromProjectTrigger resourceCreator,
                                                  IDocumentStore<ProjectTrigger, string> projectTriggerDocumentStore,
                                                  TriggerCommandValidationRunner triggerValidationRunner,
                                                  IOctopusPrincipalProvider octopusPrincipalProvider,
                                                  IMediator mediator)
        {
            this.resourceCreator = resourceCreator;
            this.projectTriggerDocumentStore = projectTriggerDocumentStore;
            this.triggerValidationRunner = triggerValidationRunner;
            this.octopusPrincipalProvider = octopusPrincipalProvider;
            this.mediator = mediator;
        }

        /// <summary>
        /// Validation runs before the load, so a rejected command never reaches the store. The
        /// event is published only after Update returns, and the response is built from the same
        /// in-memory instance that was saved.
        /// </summary>
        public async Task<ModifyProjectTriggerResponse> Handle(ModifyProjectTriggerCommand command,
                                                               CancellationToken cancellationToken)
        {
            await triggerValidationRunner.Validate(command, cancellationToken);

            var projectTrigger = await projectTriggerDocumentStore
                .GetAsync(command.Id.Value, cancellationToken);

            // Changes are made on the loaded instance only and are not persisted until Update on
            // the next step.
            ChangeProjectTrigger(command, projectTrigger);

            await projectTriggerDocumentStore.Update(projectTrigger, cancellationToken);

            await mediator.Publish(new ProjectTriggerModifiedEvent(projectTrigger.SpaceId,
                                                                   projectTrigger.ProjectTriggerId,
                                                                   octopusPrincipalProvider.UserId), cancellationToken);

            return new ModifyProjectTriggerResponse(resourceCreator.Create(projectTrigger));
        }

        /// <summary>
        /// Filter, Action, Description and Name change only when the command supplies them as
        /// non-null. IsDisabled is a plain bool and is always written, so a command always sets the
        /// disabled flag.
        /// </summary>
        void ChangeProjectTrigger(ModifyProjectTriggerCommand command, ProjectTrigger projectTrigger)
        {
            if (command.Filter != null)
            {
                // A different model type means the filter kind changed, for example from a daily
                // schedule to a cron expression. The whole filter is rebuilt and the last run is
                // cleared.
                if (FilterTypeToModelTypeMap[command.Filter.FilterType] != projectTrigger.Filter.GetType())
                {
                    projectTrigger.ChangeFilter(command.Filter.ToTriggerFilter());
                    projectTrigger.ResetLastRun();
                }
                else
                {
                    // The snapshot must be taken before ApplyToExistingModel mutates the filter in
                    // place. Non-schedule filters such as feed or Git filters give null here and
                    // never reset the last run.
                    var beforeSnapshot = (projectTrigger.Filter as ScheduleTriggerFilter) is { } beforeSchedule
                        ? GetScheduleSnapshot(beforeSchedule)
                        : null;

                    command.Filter.ApplyToExistingModel(projectTrigger.Filter);

                    // The two snapshots are compared by string value. Moving a daily schedule's
                    // time changes the JSON and resets the last run, while resending identical
                    // settings yields equal strings and keeps it.
                    if ((projectTrigger.Filter as ScheduleTriggerFilter) is { } afterSchedule &&
                        beforeSnapshot != GetScheduleSnapshot(afterSchedule))
                    {
                        projectTrigger.ResetLastRun();
                    }
                }
            }

            if (command.Action != null)
            {
                // Unlike a filter change, replacing or patching the action never resets the last
                // run.
                if (ActionTypeToModelTypeMap[command.Action.ActionType] != projectTrigger.Action.GetType())
                {
                    projectTrigger.ChangeAction(command.Action.ToTriggerAction());
                }
                else
                {
                    command.Action.ApplyToExistingModel(projectTrigger.Action);
                }
            }

            if (command.Description != null)
            {
                projectTrigger.ChangeDescription(command.Description);
            }

            if (command.Name != null)
            {
                projectTrigger.ChangeName(command.Name);
            }

            // The reset happens only on the change from disabled to enabled, that is stored true
            // and command false. Disabling a trigger, or leaving its state unchanged, keeps the
            // last run.
            if (!command.IsDisabled && projectTrigger.IsDisabled != command.IsDisabled)
            {
                projectTrigger.ResetLastRun();
            }

            projectTrigger.IsDisabled = command.IsDisabled;
        }

        /// <summary>
        /// Builds a comparable string of a schedule filter's settings. It works on a deep clone so
        /// that pinning LastRun to DateTime.MinValue leaves the live filter untouched. Pinning it
        /// means a recorded run alone never counts as a settings change.
        /// DefaultValueHandling.Include writes default-valued properties too, so both snapshots
        /// carry the same members.
        /// </summary>
        static string GetScheduleSnapshot(ScheduleTriggerFilter filter)
        {
            var clone = filter.DeepClone();
            clone.LastRun = DateTime.MinValue;
            return JsonConvert.SerializeObject(clone, new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                DefaultValueHandling = DefaultValueHandling.Include
            });
        }
    }
}
