/*
 * The two cloud connection kinds for step packages: AWS and Azure.
 */
namespace Octopus.Core.Features.StepPackages;

public enum CloudConnectionType
{
    Aws,
    Azure
}
