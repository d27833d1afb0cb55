/*
 * Defines the persisted project trigger entity. It links a project and space to one filter and one
 * action, along with a name, a disabled flag and a description. The description, filter and action
 * live in a private JsonColumn object. The entity configuration stores that object as one column
 * through a JSON converter and comparer; the other fields are plain properties. Public setters and
 * the constructor route through the Change methods, which enforce the rules on name, project id,
 * filter and action. TriggerType, TriggerActionType and RunbookId are computed from Filter and
 * Action on each read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectTriggers;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects.ProjectTrigger.ScheduledTriggerFilters;
using Octopus.Core.Model.Runbooks;
using Octopus.Core.Persistence.Database.ValueConverters;
using Octopus.Core.Resources.Triggers;
using Octopus.Variables.Special;
using Octopus.Data.Model;
using Octopus.Data.Model.Cloning;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    /// <summary>
    /// The unique constraint covers ProjectId, Name and SpaceId together, so the same name may be
    /// reused in another project or space.
    /// </summary>
    [DisplayName("Project Trigger")]
    [UniqueConstraint("ProjectTriggerNameUniquePerSpace", "A project trigger with this name already exists. Please choose a different name.", new[] { nameof(ProjectId), nameof(Name), nameof(SpaceId) })]
    [Table("ProjectTrigger")]
    public class ProjectTrigger : IDocument, ICanChangeSpace, IHaveProject, IHaveRunbookId, IHaveProjectTriggerId
    {
        // The configuration uses this string to find the private Json property; nameof keeps it in
        // step if the property is renamed.
        public const string JsonColumnName = nameof(Json);

        // Runs no validation, so the fields marked default! stay unset until they are populated.
        [JsonConstructor]
        protected ProjectTrigger() { }

        // Each Change call validates its value and throws DomainException on failure, so no
        // trigger is built with a bad name, project id, filter or action. Filter must be set
        // before anything reads TriggerType.
        public ProjectTrigger(ProjectTriggerId id, string name, ProjectId projectId, SpaceId spaceId, TriggerFilter filter, TriggerAction action, bool isDisabled, string description = "")
        {
            Id = id.Value;
            ChangeName(name);
            ChangeProjectId(projectId);
            SpaceId = spaceId;
            ChangeFilter(filter);
            ChangeAction(action);
            ChangeDescription(description);
            IsDisabled = isDisabled;
        }

        public SpaceId SpaceId { get; private set; }
        // Backing field, so that the public ProjectId setter can validate through ChangeProjectId.
        ProjectId projectId = default!;
        public ProjectId ProjectId
        {
            get => projectId;
            // Any assignment, from outside or during population, goes through the same checks as
            // the constructor.
            set => ChangeProjectId(value);
        }
      
        [JsonIgnore]
        public ProjectPath ProjectPath => projectId.ToProjectPath();

        public string Id { get; private set; } = default!;
        
        [JsonIgnore]
        public ProjectTriggerId ProjectTriggerId => Id.ToProjectTriggerId();
        public string Name { get; private set; } = default!;
        
        public bool IsDisabled { get; set; }

        // Read from Filter each time; the empty private setter discards written values, so the
        // result always follows the current filter.
        public string TriggerType
        {
            get
            {
                return TriggerTypeFor(Filter.FilterType);
            }
            private set { }
        }

        /// <summary>The stored trigger type of a filter type; an unknown filter type throws.</summary>
        public static string TriggerTypeFor(TriggerFilterType filterType)
        {
            // All six schedule filter types map to Scheduled. For example, CronExpressionSchedule
            // gives Scheduled and GitFilter gives Git. A TriggerFilterType missing from this list
            // makes the TriggerType getter throw.
            return filterType switch
            {
                TriggerFilterType.MachineFilter => TriggerTypes.AutoDeploy,
                TriggerFilterType.DailySchedule 
                    or TriggerFilterType.DaysPerWeekSchedule 
                    or TriggerFilterType.DaysPerMonthSchedule
                    or TriggerFilterType.CronExpressionSchedule 
                    or TriggerFilterType.OnceDailySchedule
                    or TriggerFilterType.ContinuousDailySchedule => TriggerTypes.Scheduled,
                TriggerFilterType.FeedFilter => TriggerTypes.Feed,
                TriggerFilterType.GitFilter => TriggerTypes.Git,
                _ => throw new DomainException($"'Trigger Type' {filterType} not supported"),
            };          
        }

        // Together with Filter and Action, this property reads and writes the Json object.
        // NotMapped keeps EF from giving it a column of its own.
        [NotMapped] public string Description {
            get => Json.Description;
            private set => Json.Description = value;
        }

        [NotMapped] public TriggerFilter Filter {
            get => Json.Filter;
            private set => Json.Filter = value;
        }

        [NotMapped] public TriggerAction Action {
            get => Json.Action;
            private set => Json.Action = value;
        }
            

        // Computed from Action.ActionType on every read and left out of JSON. The empty setter
        // discards assignments.
        [JsonIgnore]
        public string TriggerActionType
        {
            get => TriggerActionTypes.GetImplementationName(Action.ActionType);
            private set { }
        }
        
        [JsonIgnore]
        public string? RunbookId
        {
            // Null when Action does not implement IRunbookTriggerAction.
            get => (Action as IRunbookTriggerAction)?.RunbookId;
            private set { }
        }

        // No validation, unlike the project id.
        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
                
        [MemberNotNull(nameof(projectId))]
        void ChangeProjectId(ProjectId projectIdUpdate)
        {
            // A null or empty Value fails first, so the length check only sees lengths of 1 or
            // more. A 50-character id passes and a 51-character id throws.
            if (projectIdUpdate == null || string.IsNullOrEmpty(projectIdUpdate.Value))
                throw new DomainException("Project Trigger Project ID must not be null");
            var projectIdLength = projectIdUpdate.Value.Length;
            if (projectIdLength < 1 || projectIdLength > 50)
                throw new DomainException("Project Trigger Project ID length must be between 1 and 50 characters inclusive");


            projectId = projectIdUpdate;
        }

        [MemberNotNull(nameof(Name))]
        public void ChangeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new DomainException("Project Trigger names must not be null or empty");
            // The "all" check uses the trimmed text and ignores case, so " ALL " is rejected.
            if (string.Equals(name.Trim(), "all", StringComparison.OrdinalIgnoreCase))
                throw new DomainException($"Project Trigger names must not equal 'all'");
            // The length is measured before trimming. A 199-character name with one leading and
            // one trailing space is 201 long and throws, even though 199 characters would be
            // stored.
            var nameLength = name.Length;
            if (nameLength < 1 || nameLength > 200) throw new DomainException("Project Trigger name length must be between 1 and 200 characters inclusive");

            Name = name.Trim();
        }

        public void ChangeDescription(string descriptionUpdate)
        {
            // A null result from the trim and length check is stored as an empty string.
            Description = descriptionUpdate.TrimAndVerifyLengthLessThan(10240) ?? String.Empty;
        }
        public void ChangeFilter(TriggerFilter filter)
        {
            Filter = filter ?? throw new DomainException("Project Trigger Filter must not be null and set");
        }
        
        public void ChangeAction(TriggerAction action)
        {
            Action = action ?? throw new DomainException("Project Trigger Action must not be null and set");
        }
        
        // Only schedule filters keep a last run. For any other filter type, this does nothing.
        public void ResetLastRun()
        {
            if (Filter is ScheduleTriggerFilter schedule)
            {
                schedule.ResetLastRunToPreviousOccurrenceOfCurrentSchedule();
            }
        }

        // Returns a new dictionary on each call, holding the trigger's Id and Name under their
        // special variable names.
        public IDictionary<string, string> GetVariables()
        {
            return new Dictionary<string, string>
            {
                { SpecialVariables.Deployment.Trigger.Id, Id},
                { SpecialVariables.Deployment.Trigger.Name, Name},
            };
        }

        // The name goes through ChangeName again. Filter and Action are passed as the same
        // instances, so the copy shares them. The description is not passed, so the copy gets an
        // empty one.
        public ProjectTrigger Duplicate(ProjectTriggerId newId, ProjectId projectIdCopy)
        {
            var triggerCopy = new ProjectTrigger(newId, Name, projectIdCopy, SpaceId, Filter, Action, IsDisabled);
            return triggerCopy;
        }
        
        // Holds the values that are stored together in the single JSON column. DeepClone builds
        // new Filter and Action objects through their own DeepClone; the description string is
        // reused as is.
        internal class JsonColumn : IDeepCloneable<JsonColumn>
        {
            public string Description { get; set; } = "";

            public TriggerFilter Filter { get; set; } = default!;
            public TriggerAction Action { get; set; } = default!;
            
            public JsonColumn DeepClone()
            {
                return new JsonColumn
                {
                    Description = Description,
                    Filter = Filter.DeepClone(),
                    Action = Action.DeepClone(),
                };
            }
        }
        // Private with init, so the instance is fixed after construction, and the public
        // properties change its contents rather than replacing it.
        private JsonColumn Json { get; init; } = new JsonColumn(); // init for mapping from db avoid allocating objects that ef core will immediately overwrite

    }

    /// <summary>
    /// Connects the private Json property to its converter and comparer. Both are supplied through
    /// the constructor rather than created here.
    /// </summary>
    class ProjectTriggerEntityTypeConfiguration : IEntityTypeConfiguration<ProjectTrigger>
    {
        readonly JsonValueConverter<ProjectTrigger.JsonColumn> jsonConverter;
        readonly JsonValueComparer<ProjectTrigger.JsonColumn> jsonComparer;

        public ProjectTriggerEntityTypeConfiguration(JsonValueConverter<ProjectTrigger.JsonColumn> jsonConverter,
            JsonValueComparer<ProjectTrigger.JsonColumn> jsonComparer)
        {
            this.jsonConverter = jsonConverter;
            this.jsonComparer = jsonComparer;
        }

        public void Configure(EntityTypeBuilder<ProjectTrigger> builder)
        {
            // The property is named by string because it is private and can't be reached with a
            // lambda here. The comparer lets EF notice changes made inside the JsonColumn object.
            builder.Property(ProjectTrigger.JsonColumnName).HasConversion(jsonConverter, jsonComparer);
        }
    }
}
