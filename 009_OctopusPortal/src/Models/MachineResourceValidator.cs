/*
 * Validation rules for a machine resource. Name, host, port and thumbprint are required. The port
 * must be all digits, the host and port together must form an absolute http URI, and at least one
 * non-blank environment id is needed.
 */
using System;
using System.Linq;
using FluentValidation;

namespace Octopus.Portal.Models
{
    public class MachineResourceValidator : AbstractValidator<MachineResource> 
    {
        public MachineResourceValidator()
        {
            RuleFor(m => m.Name)
                .NotEmpty()
                .WithMessage("Please enter a name for the machine");

            RuleFor(m => m.TentacleHostName)
                .NotEmpty()
                .WithMessage("Please enter a host name for the machine");

            // Runs even when the host is blank, so an empty host can report both host messages.
            RuleFor(m => m.TentacleHostName)
                .Must(BeAValidUrl)
                .WithMessage("Please enter a valid DNS name");

            RuleFor(m => m.TentaclePort)
                .NotEmpty()
                .WithMessage("Please enter a port for the machine");

            // Digits only, so "+80" or "80 " fail. The value's size is not checked.
            RuleFor(m => m.TentaclePort)
                .Matches("^[0-9]+$")
                .WithMessage("Please enter a valid port number for the machine");

            RuleFor(m => m.Thumbprint)
                .NotEmpty()
                .WithMessage("Please enter a thumbprint for the machine");

            RuleFor(m => m.EnvironmentIds)
                .Must(NotBeEmptyCollection)
                .WithMessage("Please select at least one environment for the machine");
        }

        /// <summary>
        /// Null fails, and so does an array of only blank entries. For example, ["", " "] fails and
        /// ["a", ""] passes.
        /// </summary>
        static bool NotBeEmptyCollection(string[] values)
        {
            return values != null && values.Any(v => !string.IsNullOrWhiteSpace(v));
        }

        /// <summary>
        /// The value argument is not used. The URI is built from the resource itself, so its result
        /// depends on both host and port.
        /// </summary>
        static bool BeAValidUrl(MachineResource resource, string value)
        {
            var uri = "http://" + resource.TentacleHostName + ":" + resource.TentaclePort + "/";
            Uri dontCare;            
            return Uri.TryCreate(uri, UriKind.Absolute, out dontCare);
        }
    }
}
