namespace Octopus.Core.Model
{
    /// <summary>
    /// Something that happened to an aggregate; raised into its <see cref="DomainEventsCollection"/>
    /// and handled after the change is saved.
    /// </summary>
    public interface IDomainEvent
    {
    }
}
