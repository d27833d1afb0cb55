/*
 * Email priority; Normal is first, so a zero value means normal.
 */
namespace Octopus.Core.Model.Subscriptions
{
    public enum EmailPriority
    {
        Normal,
        Low,
        High
    }
}
