/*
 * Models a pause in a server task that waits for a person to answer a form, such as a manual
 * intervention or a guided-failure prompt. The public constructor starts it Pending with the
 * creation time. Setup methods then add named form elements: Instructions, Notes, Result or
 * Guidance. Once the form is answered, Submit moves it to Submitted and raises a domain event.
 * IsApproved, GetNotes and GetGuidance look up those same element names, so the setup and read
 * sides must agree on them. Several properties live in the nested JsonColumn object rather than in
 * their own mapped members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Forms;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Tenants;
using InterruptionType = Octopus.Core.Resources.InterruptionType;

namespace Octopus.Core.Model.ServerTasks
{
    public class Interruption : Aggregate, Octopus.Data.Model.IDocument, IReferenceRelatedDocuments, ICanChangeSpace
    {
        public ReferenceCollection RelatedDocumentIds { get; private set; } = new ReferenceCollection();
        public ReferenceCollection<TeamId> ResponsibleTeamIds { get; private set; } = new ReferenceCollection<TeamId>();

        /// <summary>
        /// Backing store for every NotMapped property below. Their getters and setters read and
        /// write this object, so replacing it swaps all of those values at once.
        /// </summary>
        protected JsonColumn Json { get; set; } = new();

        public class JsonColumn
        {
            public string CorrelationId { get; set; }
            public DateTimeOffset Completed { get; set; }
            public string ResponsibleUserId { get; set; }
            public Form Form { get; set; } = new();
            public ReferenceCollection LinkedInterruptionIds { get; set; } = new();
            public bool IsLinkedToOtherInterruption { get; set; }
        }

        /// <summary>
        /// Sets the mapped members directly and leaves CorrelationId, BlockConcurrentTasks and the
        /// Json values at their defaults.
        /// </summary>
        private Interruption(
            SpaceId spaceId,
            string id,
            string title,
            InterruptionType type,
            DateTimeOffset created,
            InterruptionStatus status,
            ReferenceCollection relatedDocumentIds,
            ReferenceCollection<TeamId> responsibleTeamIds,
            string taskId,
            ProjectId projectId,
            DeploymentEnvironmentId environmentId,
            ExternalInterruptionId? externalId = null)
        {
            SpaceId = spaceId;
            Id = id;
            Title = title;
            Type = type;
            Created = created;
            Status = status;
            RelatedDocumentIds = relatedDocumentIds;
            ResponsibleTeamIds = responsibleTeamIds;
            TaskId = taskId;
            ProjectId = projectId;
            EnvironmentId = environmentId;
            ExternalId = externalId;
        }

        /// <summary>
        /// The interruption always starts Pending, with Created taken from the UTC clock and
        /// related document and team references left as the empty defaults.
        /// </summary>
        public Interruption(SpaceId spaceId, string id, string title, InterruptionType type, string correlationId, string taskId, bool blockConcurrentTasks, ExternalInterruptionId? externalId = null)
        {
            SpaceId = spaceId;
            Id = id;
            Title = title;
            Type = type;
            CorrelationId = correlationId;
            TaskId = taskId;
            BlockConcurrentTasks = blockConcurrentTasks;
            Created = DateTimeOffset.UtcNow;
            Status = InterruptionStatus.Pending;
            ExternalId = externalId;
        }
        
        public string Id { get; private set; }
        /// <summary>
        /// Explicit INamed implementation, so the name seen through that interface is the Title.
        /// </summary>
        string Octopus.Data.Model.INamed.Name => Title;
        public string Title { get; private set; }
        public InterruptionType Type { get; private set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string CorrelationId { get => Json.CorrelationId; set => Json.CorrelationId = value; }
        /// <summary>
        /// When serialized with Json.NET, a default Created value is left out of the output.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)] public DateTimeOffset Created { get; private set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public DateTimeOffset Completed { get => Json.Completed; set => Json.Completed = value; }
        public InterruptionStatus Status { get; private set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public Form Form { get => Json.Form; private set => Json.Form = value; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public ReferenceCollection LinkedInterruptionIds { get => Json.LinkedInterruptionIds; private set => Json.LinkedInterruptionIds = value; }
        public TenantId TenantId { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string ResponsibleUserId { get => Json.ResponsibleUserId; set => Json.ResponsibleUserId = value; }
        public string TaskId { get; private set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool IsLinkedToOtherInterruption { get => Json.IsLinkedToOtherInterruption; set => Json.IsLinkedToOtherInterruption = value; }
        public bool BlockConcurrentTasks { get; private set; }
        public SpaceId SpaceId { get; private set; }
        public ProjectId ProjectId { get; set; }
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        public ExternalInterruptionId ExternalId { get; private set; }

        /// <summary>
        /// Computed from Status and excluded from JSON output.
        /// </summary>
        [JsonIgnore]
        public bool IsPending => Status == InterruptionStatus.Pending;

        public void ChangeSpaceId(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// Only a Pending interruption can be reassigned. Once it has been submitted, this throws
        /// DomainException, and the message allows for another user having submitted first.
        /// </summary>
        public void ChangeResponsibleUserId(string userId)
        {
            if (Status != InterruptionStatus.Pending)
                throw new DomainException("This interruption has already been submitted, possibly by another user.");

            ResponsibleUserId = userId;
        }

        /// <summary>
        /// Overwrites all three references together, so passing null for one of them clears it.
        /// </summary>
        public void ChangeSpecialRelatedDocumentReferences(ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId tenantId)
        {
            ProjectId = projectId;
            EnvironmentId = environmentId;
            TenantId = tenantId;
        }

        /// <summary>
        /// Guards against a second submission with InvalidOperationException. It then records the
        /// UTC completion time before raising InterruptionSubmittedDomainEvent, so the event
        /// carries this instance already marked Submitted.
        /// </summary>
        public void Submit()
        {
            if (Status != InterruptionStatus.Pending)
                throw new InvalidOperationException("The interruption is not pending input");

            Status = InterruptionStatus.Submitted;
            Completed = DateTimeOffset.UtcNow;
            DomainEvents.Raise(new InterruptionSubmittedDomainEvent(this));
        }

        /// <summary>
        /// True only for ManualValidationGatedPullRequest interruptions whose form values hold
        /// AllPullRequestsCompleted parsing to true. A missing key or text such as yes gives false,
        /// while True and true both count because bool.TryParse ignores case.
        /// </summary>
        public bool AreAllPullRequestsCompleted => Type == InterruptionType.ManualValidationGatedPullRequest
                                                   && Form.Values.TryGetValue("AllPullRequestsCompleted", out var value)
                                                   && bool.TryParse(value, out var result)
                                                   && result;

        /// <summary>
        /// Same rule as above, applied to the AllPullRequestsMerged value.
        /// </summary>
        public bool AreAllPullRequestsMerged => Type == InterruptionType.ManualValidationGatedPullRequest
                                                && Form.Values.TryGetValue("AllPullRequestsMerged", out var value)
                                                && bool.TryParse(value, out var result)
                                                && result;

        /// <summary>
        /// Returns null when the form has no Result element or its coerced value is null. Returns
        /// true when the value is exactly Proceed and false for any other text.
        /// </summary>
        public bool? IsApproved()
        {
            if (!Form.ContainsElement("Result")) return null;
            var result = Form.GetCoercedValue("Result")?.ToString();

            return result?.Equals("Proceed");
        }

        /// <summary>
        /// Null when the form has no Notes element; otherwise the coerced value as text.
        /// </summary>
        public string GetNotes()
        {
            return Form.ContainsElement("Notes") ? Form.GetCoercedValue("Notes")?.ToString() : null;
        }

        /// <summary>
        /// Adds the three elements that IsApproved, GetNotes and the Result branch of GetGuidance
        /// read back.
        /// </summary>
        public void SetupManualInterventionInterruptionForm(string instructions)
        {
            Form.AddElement("Instructions", new Paragraph(instructions));
            Form.AddElement("Notes", new TextArea("Notes"));
            Form.AddElement("Result", new SubmitButtonGroup(new List<Button>
            {
                new Button("Abort", ButtonType.Danger, "Abort", true),
                new Button("Proceed", ButtonType.Proceed)
            }));
        }

        /// <summary>
        /// Stores the chosen outcome under the Guidance key, flagged important, which GetGuidance
        /// checks before Result. Buttons appear in the order of allowableOutcomes.
        /// </summary>
        public void SetupGuidedFailureInterruptionForm(
            string actionName,
            string instructions,
            IEnumerable<GuidanceOutcome> allowableOutcomes)
        {
            var buttons = GetButtons(allowableOutcomes);

            Form.AddElement("Instructions", new Paragraph(instructions));
            Form.AddElement("Notes", new TextArea("Notes"));
            Form.AddElement("Guidance", buttons, isImportant: true);
        }

        /// <summary>
        /// Builds one button per outcome and keeps their order. An empty sequence gives a group
        /// with no buttons.
        /// </summary>
        static SubmitButtonGroup GetButtons(IEnumerable<GuidanceOutcome> allowedOutcomes)
        {
            var buttons = new List<Button>();
            foreach (var outcome in allowedOutcomes)
            {
                buttons.Add(GetButton(outcome));
            }

            return new SubmitButtonGroup(buttons);
        }

        /// <summary>
        /// Any outcome without a case here throws ArgumentOutOfRangeException, so a new
        /// GuidanceOutcome member needs a matching button.
        /// </summary>
        static Button GetButton(GuidanceOutcome outcome) => outcome switch
        {
            GuidanceOutcome.Exclude => new Button("Exclude machine from deployment", ButtonType.Danger, "Exclude"),
            GuidanceOutcome.Fail => new Button("Fail", ButtonType.Danger),
            GuidanceOutcome.Retry => new Button("Retry", ButtonType.Proceed),
            GuidanceOutcome.Ignore => new Button("Ignore", ButtonType.Warning),
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null)
        };


        /// <summary>
        /// Example: with wasLastAttempt true, actionName Deploy and isRequired true, this gives the
        /// retry-limit sentence followed by the note that the action can not be skipped.
        /// </summary>
        static string GetInstructions(bool wasLastAttempt, string actionName, bool isRequired)
        {
            var instructions = wasLastAttempt
                                   ? $"'{actionName}' in the current task failed and the retry limit has been reached. What would you like to do?"
                                   : $"'{actionName}' in the current task failed. What would you like to do?";

            if (isRequired) instructions += " This action can not be skipped.";
            return instructions;
        }

        /// <summary>
        /// Fail is always offered first. Retry is dropped on the last attempt, and Ignore and
        /// Exclude are dropped when the action is required. Example: not the last attempt, exclude
        /// requested and not required gives Fail, Retry, Ignore, Exclude, while last attempt and
        /// required gives Fail alone.
        /// </summary>
        static IEnumerable<GuidanceOutcome> GetAllowedGuidanceOutcomes(
            bool wasLastAttempt,
            bool addExcludeOption,
            bool isRequired)
        {
            var allowableOutcomes = new List<GuidanceOutcome> { GuidanceOutcome.Fail };

            if (!wasLastAttempt) allowableOutcomes.Add(GuidanceOutcome.Retry);
            if (!isRequired) allowableOutcomes.Add(GuidanceOutcome.Ignore);

            if (addExcludeOption && !isRequired) allowableOutcomes.Add(GuidanceOutcome.Exclude);
            return allowableOutcomes;
        }

        /// <summary>
        /// Maps the submitted form to an outcome plus feedback lines. A Guidance element takes
        /// precedence over Result, and if neither exists this throws ApplicationException.
        /// </summary>
        public (GuidanceOutcome outcome, IEnumerable<string> feedback) GetGuidance()
        {
            if (Form.ContainsElement("Guidance"))
            {
                var guidanceResponse = Form.GetCoercedValue("Guidance")?.ToString();
                // A Guidance element with no answer is treated as an error rather than falling
                // back to a default outcome.
                if (guidanceResponse == null) throw new ArgumentException($"Guidance response is missing");

                // The parse ignores case, so retry and Retry both give GuidanceOutcome.Retry. Text
                // that names no member makes Enum.Parse throw ArgumentException.
                var guidanceReceived = (GuidanceOutcome) Enum.Parse(typeof(GuidanceOutcome), guidanceResponse, true);
                var notes = Form.GetCoercedValue("Notes")?.ToString();
                var incomingFeedback = new List<string> { $"Guidance received: {guidanceReceived}" };

                // Notes are reported only when they hold non-whitespace text.
                if (!string.IsNullOrWhiteSpace(notes))
                    incomingFeedback.Add($"Notes: {notes}");

                return (guidanceReceived, incomingFeedback);
            }

            if (Form.ContainsElement("Result"))
            {
                var result = Form.GetCoercedValue("Result")?.ToString();
                var incomingFeedback = new List<string> { $"Response received: {result}" };

                // Manual-intervention answers map onto guidance outcomes: Proceed becomes Retry,
                // and anything else, including a null value, becomes Fail.
                return (result == "Proceed" ? GuidanceOutcome.Retry : GuidanceOutcome.Fail, incomingFeedback);
            }

            throw new ApplicationException("Unexpected interruption type");
        }
    }
}
