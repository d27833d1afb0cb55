/*
 * Decides which types NServiceBus treats as messages, commands and events. Any type implementing
 * the CalvaDor IEvent, other than that interface itself, counts as an event and a message. Every
 * other decision falls back to the inner convention, by default the NServiceBus marker-interface
 * one.
 */
using System;
using NServiceBus;
using CalvaDor.MessageContracts;
using IEvent = CalvaDor.MessageContracts.IEvent;

namespace Octopus.Core.ExecutionsV2.Infrastructure;

public class OctopusMessageContractsMessageConvention : IMessageConvention
{
    readonly IMessageConvention inner;

    // ReSharper disable once UnusedMember.Global
    public OctopusMessageContractsMessageConvention()
        : this(new NServiceBusMarkerInterfaceConvention())
    {
    }

    public OctopusMessageContractsMessageConvention(IMessageConvention inner)
    {
        this.inner = inner;
    }

    public string Name => $"Octopus Events and {inner.Name}";

    public bool IsMessageType(Type type)
    {
        return IsOctopusMessageType(type) || inner.IsMessageType(type);
    }

    public bool IsCommandType(Type type)
    {
        return IsOctopusCommandType(type) || inner.IsCommandType(type);
    }

    public bool IsEventType(Type type)
    {
        return IsOctopusEventType(type) || inner.IsEventType(type);
    }


    bool IsOctopusEventType(Type type)
    {
        return typeof(IEvent).IsAssignableFrom(type) && typeof(IEvent) != type;
    }

    bool IsOctopusCommandType(Type type)
    {
        // No type is a command on this side, so commands come only from the inner convention.
        return false;
    }

    bool IsOctopusMessageType(Type type)
    {
        return IsOctopusEventType(type) && typeof(IEvent) != type;
    }
}
