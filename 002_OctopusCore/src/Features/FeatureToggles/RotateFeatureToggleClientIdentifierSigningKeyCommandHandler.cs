/*
 * Handles the command that starts or completes a rotation of a project's feature-toggle client
 * identifier signing key. It loads the project and calls one of two project methods, chosen by the
 * command's CompleteRotation flag. It then writes the project back. The rotation state lives in
 * the project document, and the response carries no data.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Projects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Time;

namespace Octopus.Core.Features.FeatureToggles;

public class RotateFeatureToggleClientIdentifierSigningKeyCommandHandler(IDocumentStore<Project, string> projectDocumentStore, IClock clock) :
    IHandleCommand<RotateFeatureToggleClientIdentifierSigningKeyCommand, RotateFeatureToggleClientIdentifierSigningKeyResponse>
{
    public async Task<RotateFeatureToggleClientIdentifierSigningKeyResponse> Handle(RotateFeatureToggleClientIdentifierSigningKeyCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        if (command.CompleteRotation)
        {
            project.CompleteFeatureToggleClientIdentifierSigningKeyRotation();
        }
        else
        {
            // Only the start path records a time, and it comes from the injected clock rather than
            // the system clock.
            project.StartFeatureToggleClientIdentifierSigningKeyRotation(clock.GetUtcTime());
        }

        // The project was changed only in memory, so without this update the rotation step would
        // be lost.
        await projectDocumentStore.Update(project, cancellationToken);
        return new RotateFeatureToggleClientIdentifierSigningKeyResponse();
    }
}
