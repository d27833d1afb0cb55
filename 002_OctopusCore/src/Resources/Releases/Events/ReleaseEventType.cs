namespace Octopus.Core.Resources.Releases.Events
{
    /// <summary>
    /// What happened to a release. Callers name the creation two ways (Created and ReleaseCreated):
    /// the second is an alias with the same value, so an event raised under one name matches a check
    /// made under the other.
    /// </summary>
    public enum ReleaseEventType
    {
        Created,

        ReleaseCreated = Created
    }
}
