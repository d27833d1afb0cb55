/*
 * Accepts an artifact only if the server task it references has one of the names in
 * ValidTaskNames. That task is loaded through its own read-committed transaction on the relational
 * store.
 */
using System;
using System.Data;
using FluentValidation;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Validation;

public class ArtifactValidator :
    AbstractValidator<Artifact>,
    IDocumentValidator<Artifact>,
    IValidatorContext
{
    readonly IRawRelationalStore? store;
    readonly string[] ValidTaskNames = ["AdHocScript", "Deploy", "RunbookRun"];

    /// <summary>
    /// The parameterless constructor registers the rule; this one chains to it and adds the store
    /// the rule reads.
    /// </summary>
    public ArtifactValidator(IRawRelationalStore store) : this()
    {
        this.store = store;
    }

    public ArtifactValidator()
    {
        RuleFor(a => a.ServerTaskId)
            .Must(BeAnExecutionTypeTask)
            .WithMessage("An artifact can only relate to Deployment, RunBookRun or AdHocScript tasks.");
    }

    public IRawRelationalTransaction RelationalTransaction { get; set; }

    /// <summary>
    /// Loads the ServerTask by the artifact's ServerTaskId and compares its name with a
    /// case-sensitive match. The second parameter receives the ServerTaskId value but is not read.
    /// </summary>
    bool BeAnExecutionTypeTask(Artifact artifact, string relatedDocumentIds)
    {
        using var tx = store!.BeginTransaction(nameof(ArtifactValidator) + "." + nameof(BeAnExecutionTypeTask), IsolationLevel.ReadCommitted);
        var task = tx.Load<ServerTask>(artifact.ServerTaskId);
        return ValidTaskNames.Contains(task.Name);
    }
}
