/*
 * Flags that mark which roles a service runs; Full is Modelling (1) combined with Executions (2),
 * which equals 3.
 */
namespace Octopus.Core;

[Flags]
public enum ServiceMode
{
    Unknown = 0,
    Modelling = 1 << 0,
    Executions = 1 << 1,
    Full = Modelling | Executions
}
