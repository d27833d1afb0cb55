// Stand-in for the NServiceBus 8+ message conventions (IMessageConvention, the marker-interface convention, ConventionsBuilder.Add) that the served NServiceBus 7.0.1 lacks: written from this program's calls.
namespace NServiceBus
{
    /// <summary>
    /// Says which types are messages, commands and events.
    /// </summary>
    public interface IMessageConvention
    {
        string Name { get; }
        bool IsMessageType(Type type);
        bool IsCommandType(Type type);
        bool IsEventType(Type type);
    }

    /// <summary>
    /// The default convention: a type is a message, command or event when it implements the
    /// matching NServiceBus marker interface (the interfaces themselves excluded).
    /// </summary>
    public class NServiceBusMarkerInterfaceConvention : IMessageConvention
    {
        public string Name => "NServiceBus Marker Interfaces";

        public bool IsMessageType(Type type) => IsFrom<IMessage>(type);

        public bool IsCommandType(Type type) => IsFrom<ICommand>(type);

        public bool IsEventType(Type type) => IsFrom<IEvent>(type);

        static bool IsFrom<TMarker>(Type type) =>
            typeof(TMarker).IsAssignableFrom(type) && typeof(TMarker) != type;
    }

    public static class ConventionsBuilderMessageConventionExtensions
    {
        /// <summary>
        /// Hands the convention's three tests to 7.0.1's DefiningMessagesAs / DefiningCommandsAs /
        /// DefiningEventsAs, which then stand in place of 7.0.1's own marker-interface tests.
        /// </summary>
        public static ConventionsBuilder Add(this ConventionsBuilder conventions, IMessageConvention convention)
        {
            if (conventions == null) throw new ArgumentNullException(nameof(conventions));
            if (convention == null) throw new ArgumentNullException(nameof(convention));

            return conventions
                .DefiningMessagesAs(convention.IsMessageType)
                .DefiningCommandsAs(convention.IsCommandType)
                .DefiningEventsAs(convention.IsEventType);
        }
    }
}
