/*
 * Validates an offline drop endpoint. It needs a destination, an applications directory and an
 * Octopus working directory, plus a drop folder path when the destination writes to the file
 * system.
 */
using FluentValidation;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Core.Validation
{
    public class OfflineDropEndpointValidator : AbstractValidator<OfflineDropEndpoint>
    {
        public OfflineDropEndpointValidator()
        {
            RuleFor(p => p.Destination).NotNull();

            // The When guard skips this check for a null destination and leaves that case to the
            // NotNull rule above. OverridePropertyName sets the name shown in failure messages.
            RuleFor(p => p.Destination.DropFolderPath)
                .NotEmpty()
                .When(p => p.Destination != null && p.Destination.DestinationType == OfflineDropDestinationType.FileSystem)
                .OverridePropertyName("Drop folder path");

            RuleFor(p => p.ApplicationsDirectory)
                .NotEmpty()
                .OverridePropertyName("Applications directory");

            RuleFor(p => p.OctopusWorkingDirectory)
                .NotEmpty()
                .OverridePropertyName("Octopus working directory");
        }
    }
}
