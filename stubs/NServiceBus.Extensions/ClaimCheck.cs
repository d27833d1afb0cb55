// Stand-in for the NServiceBus 8+ members that the served NServiceBus 7.0.1 lacks: the claim check (the data bus of 7.0.1 under its later name).
using System.Reflection;
using System.Text;
using NServiceBus.DataBus;
using NServiceBus.ObjectBuilder;

namespace NServiceBus.ClaimCheck;

/// <summary>
/// Where the large message properties are kept: Put stores a payload and gives the key that the
/// message carries instead, Get reads the payload of a key back.
/// </summary>
public interface IClaimCheck
{
    Task<Stream> Get(string key, CancellationToken cancellationToken = default);

    Task<string> Put(Stream stream, TimeSpan timeToBeReceived, CancellationToken cancellationToken = default);

    Task Start(CancellationToken cancellationToken = default);
}

/// <summary>Turns a claim-checked property value into the bytes that are stored, and back.</summary>
public interface IClaimCheckSerializer
{
    string ContentType { get; }

    void Serialize(object databusProperty, Stream stream);

    object Deserialize(Type propertyType, Stream stream);
}

public static class ClaimCheckConfigurationExtensions
{
    /// <summary>
    /// Stores the claim-checked properties in the claim check that <paramref name="claimCheckFactory"/>
    /// resolves from the endpoint's container, written and read with <paramref name="serializer"/>.
    /// The 7.0.1 data bus does the work: the claim check stands behind its IDataBus and the
    /// serializer behind its IDataBusSerializer.
    /// </summary>
    public static void UseClaimCheck(this EndpointConfiguration endpointConfiguration,
        Func<IServiceProvider, IClaimCheck> claimCheckFactory,
        IClaimCheckSerializer serializer)
    {
        ArgumentNullException.ThrowIfNull(claimCheckFactory);
        ArgumentNullException.ThrowIfNull(serializer);

        endpointConfiguration.RegisterComponents(components =>
        {
            components.ConfigureComponent(builder => new ClaimCheckSource(builder, claimCheckFactory), DependencyLifecycle.SingleInstance);
            components.ConfigureComponent<IDataBusSerializer>(() => new ClaimCheckDataBusSerializer(serializer), DependencyLifecycle.SingleInstance);
        });
        endpointConfiguration.UseDataBus(typeof(ClaimCheckDataBus));
    }

    /// <summary>Names the message properties that go through the claim check.</summary>
    public static ConventionsBuilder DefiningClaimCheckPropertiesAs(this ConventionsBuilder conventions, Func<PropertyInfo, bool> definesClaimCheckProperty)
        => conventions.DefiningDataBusPropertiesAs(definesClaimCheckProperty);
}

/// <summary>Makes the configured claim check once, from the endpoint's container.</summary>
public sealed class ClaimCheckSource
{
    readonly Lazy<IClaimCheck> claimCheck;

    public ClaimCheckSource(IBuilder builder, Func<IServiceProvider, IClaimCheck> factory)
    {
        var services = new BuilderServiceProvider(builder);
        claimCheck = new Lazy<IClaimCheck>(() => factory(services) ?? throw new InvalidOperationException("The claim check factory gave no claim check."));
    }

    public IClaimCheck ClaimCheck => claimCheck.Value;

    sealed class BuilderServiceProvider(IBuilder builder) : IServiceProvider
    {
        public object GetService(Type serviceType) => serviceType == typeof(IServiceProvider) ? this : builder.Build(serviceType);
    }
}

/// <summary>The 7.0.1 data bus over the configured claim check.</summary>
public sealed class ClaimCheckDataBus(ClaimCheckSource source) : IDataBus
{
    public Task<Stream> Get(string key) => source.ClaimCheck.Get(key);

    public Task<string> Put(Stream stream, TimeSpan timeToBeReceived) => source.ClaimCheck.Put(stream, timeToBeReceived);

    public Task Start() => source.ClaimCheck.Start();
}

/// <summary>
/// The 7.0.1 data bus serializer over the configured claim-check serializer. 7.0.1 reads a value
/// back without saying its type, so the value's type name is stored as a first line before the
/// serializer's bytes, and read first to deserialize into that type.
/// </summary>
public sealed class ClaimCheckDataBusSerializer(IClaimCheckSerializer serializer) : IDataBusSerializer
{
    public void Serialize(object databusProperty, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(databusProperty);
        var header = Encoding.UTF8.GetBytes(databusProperty.GetType().AssemblyQualifiedName + "\n");
        stream.Write(header, 0, header.Length);
        serializer.Serialize(databusProperty, stream);
    }

    public object Deserialize(Stream stream)
    {
        var typeName = ReadLine(stream);
        var propertyType = Type.GetType(typeName, throwOnError: true)!;
        return serializer.Deserialize(propertyType, stream);
    }

    // Reads byte by byte up to the line end so that the stream stands just after the header.
    static string ReadLine(Stream stream)
    {
        var bytes = new List<byte>();
        while (true)
        {
            var b = stream.ReadByte();
            if (b == -1)
                throw new InvalidDataException("The stored claim-check value has no type header.");
            if (b == '\n')
                return Encoding.UTF8.GetString(bytes.ToArray());
            bytes.Add((byte)b);
        }
    }
}
