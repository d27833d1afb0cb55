/*
 * Names two variable reference formats: Default and PowerShell.
 */
namespace Octopus.Portal.Application.Extensions
{
    public enum VariableReferencesFormat
    {
        Default,
        PowerShell
    }
}
